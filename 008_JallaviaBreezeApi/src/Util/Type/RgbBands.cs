/*
 * Holds the band indices shown as red, green and blue, and builds them from text, a camera, band
 * counts or wavelength ranges. Reads past the stored entries fall back to the last one, so a
 * shorter list still yields three channels. Clamping helpers keep indices inside a given band
 * count. Wavelength-based builders pick the band names closest to fixed or quarter-spaced
 * wavelengths, and FromActual remaps indices onto the bands actually present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Type;

public partial class RgbBands(IList<int> bands)
{
    public enum Band
    {
        Red,
        Green,
        Blue
    }

    public static readonly IReadOnlyList<Band> AllBands = [Band.Red, Band.Green, Band.Blue];

    /// <summary>
    /// Copies the given list, so later changes to it do not reach this instance.
    /// </summary>
    private readonly IReadOnlyList<int> _bands = [..bands];

    public RgbBands(int red, int green, int blue) : this([red, green, blue])
    {
    }

    public static RgbBands? FromEvinceDefaultBands(int[]? defaultBand)
    {
        if (defaultBand == null) return null;
        List<int> bands = [];
        foreach (var b in defaultBand)
        {
            bands.Add(b);
        }
        return new RgbBands(bands);
    }

    public string ToEnviHdrString()
    {
        // For bands 10, 20 and 30 this produces the text default bands = {10, 20, 30}.
        return "default bands = " + "{" + string.Join(", ", _bands.Select(band => band.ToString()).ToList()) + "}";
    }

    public string ToCommaSeparatedString()
    {
        // Joins with semicolons, the same format FromString splits.
        return string.Join(";", _bands.Select(band => band.ToString()).ToList());
    }

    public int[] Array()
    {
        return Array(_bands.Count);
    }

    public int[] Array(int numberOfBands)
    {
        // Lengths above the stored count repeat the last band, as Get does.
        var int_array = new int[numberOfBands];
        for (var i = 0; i < int_array.Length; i++)
        {
            int_array[i] = Get(i);
        }
        return int_array;
    }

    public int this[Band index] => Get((int)index);

    /// <summary>
    /// 0 - RED; 1 - GREEN; 2 - BLUE
    /// </summary>
    /// <param name="index">Index</param>
    public int this[int index] => Get(index);

    private int Get(int index)
    {
        // Bands [5] read at index 2 give 5; an empty list gives 0.
        return index < _bands.Count ? _bands[index] : _bands.Count > 0 ? _bands[^1] : 0;
    }

    public int GetCheckBandCount(int index, int bandCount)
    {
        int indexBand = Get(index);
        // Indices at or above bandCount become the last band, so 300 with 224 bands gives 223; a
        // count of 0 gives 0. Negative indices pass through unchanged.
        return indexBand < bandCount ? indexBand : Math.Max(bandCount - 1, 0);
    }

    public RgbBands GetCheckBandCount(int bandCount)
    {
        return new RgbBands(GetCheckBandCount(0, bandCount), GetCheckBandCount(1, bandCount),
            GetCheckBandCount(2, bandCount));
    }

    public int Size() => _bands.Count;

    public static RgbBands FromCamera(ICamera camera)
    {
        // An empty camera string gives null, so the default is then derived from the image height
        // and band names. Bands past the camera's last (such as Camera's default "640;550;460" on
        // a camera with fewer bands) are clamped to it.
        return FromString(camera.RgbBands)?.GetCheckBandCount(camera.ImageHeight) ??
               new BandCount(camera.ImageHeight).RgbBands(BandNames.FromCamera(camera));
    }

    public static RgbBands? FromString(string rbgBands)
    {
        if (rbgBands.Length > 0)
        {
            List<int> rgbBandsList = [];
            // An empty or non-numeric part makes int.Parse throw.
            rgbBandsList.AddRange(rbgBands.Split(';').Select(int.Parse));
            return new RgbBands(rgbBandsList);
        }
        return null;
    }

    /// <summary>
    /// Calculates the RGB channel indices using a quarter-spectrum approach.
    /// It takes 3 values that are each EQUAL in distribution, 
    /// taken from one fourth into the spectrum, 
    /// re-taken at each fourth of the spectrum.
    /// </summary>
    /// <param name="bandCount">Band count</param>
    /// <param name="bandNames">Band names</param>
    public static RgbBands FromDefault(BandCount bandCount, BandNames? bandNames = null)
    {
        // If the first or last band name parses above 0, the wavelength path is used over the
        // names' own range.
        if (bandNames != null && bandNames.Count > 0)
        {
            double min = RtDataFormat.ToNumber(bandNames.First());
            double max = RtDataFormat.ToNumber(bandNames.Last());
            if (min > 0 || max > 0)
            {
                double minWave = Math.Min(min, max);
                double maxWave = Math.Max(min, max);
                return FromRange(bandNames, minWave, maxWave);
            }
        }

        // Without usable names, positions fall at quarters of the count: 100 bands give 25, 50 and
        // 75. With 2 bands the fraction is 0.5, which rounds to even, giving 0 and 1, and the
        // missing third repeats 1.
        var bands = Math.Min(bandCount.Value, 3);
        double fraction = bandCount.Value / 4d;
        var array = new List<int>();
        for (int i = 0; i < bands; i++)
        {
            array.Add((int)Math.Round(fraction * i + fraction));
        }

        for (int i = bands; i < 3; i++)
        {
            array.Add(bands - 1);
        }
                
        return new RgbBands(array);
    }

    public static RgbBands FromDefault(BandCount bandCount, BandNames? bandNames, double rangeMin, double rangeMax)
    {
        if (bandNames != null && bandNames.Count > 0)
        {
            double min = RtDataFormat.ToNumber(bandNames.First());
            double max = RtDataFormat.ToNumber(bandNames.Last());
            if (min > 0 || max > 0)
            {
                // Same name check as the overload above, but the given range replaces the names'
                // own range; otherwise the quarter rule applies.
                double minWave = Math.Min(rangeMin, rangeMax);
                double maxWave = Math.Max(rangeMin, rangeMax);
                return FromRange(bandNames, minWave, maxWave);
            }
        }

        return FromDefault(bandCount, bandNames);
    }

    public static RgbBands? FromRange(BandNames bandNames, float[][] range)
    {
        // Uses the first value of the first row and the last value of the last row as the range
        // ends.
        return FromRange(bandNames, range[0][0], range[^1][^1]);
    }

    public static RgbBands FromRange(BandNames bandNames, float[] range)
    {
        return FromRange(bandNames, range[0], range[^1]);
    }

    public static RgbBands FromRange(BandNames bandNames, double minWave, double maxWave)
    {
        double min = Math.Min(minWave, maxWave);
        double max = Math.Max(minWave, maxWave);

        // Ends below 10 are scaled by 1000, so 0.45 and 0.9 act as 450 and 900.
        if (min < 10) min *= 1_000;
        if (max < 10) max *= 1_000;

        // A range covering both 458 and 640 uses those fixed wavelengths and 549 instead of
        // quarter points.
        if (min <= 458 && max >= 640)
            return new RgbBands(
                bandNames.ClosestIndexOf("640", minValue: 0),
                bandNames.ClosestIndexOf("549", minValue: 0),
                bandNames.ClosestIndexOf("458", minValue: 0));

        // Otherwise red, green and blue sit at one, two and three quarters of the range: 900 to
        // 1700 gives 1100, 1300 and 1500.
        double delta = (max - min) / 4;
        double redWave = min + delta;
        double greenWave = min + 2 * delta;
        double blueWave = max - delta;

        return new RgbBands(
            bandNames.ClosestIndexOf(RtDataFormat.ToString(redWave), minValue: 0),
            bandNames.ClosestIndexOf(RtDataFormat.ToString(greenWave), minValue: 0),
            bandNames.ClosestIndexOf(RtDataFormat.ToString(blueWave), minValue: 0));
    }

    public static  RgbBands FromBandNames(RgbBands? rb, BandNames bn1, BandNames bn2)
    {
        if (rb != null)
        {
            // Each selected band is mapped through its name in bn1 to the closest name in bn2; a
            // null selection falls back to the default for bn2.
            return new RgbBands(bn2.ClosestIndexOf(bn1.Get(rb.Get(0)), minValue: 0),
                bn2.ClosestIndexOf(bn1.Get(rb.Get(1)), minValue: 0),
                bn2.ClosestIndexOf(bn1.Get(rb.Get(2)), minValue: 0));
        }
        return FromDefault(new BandCount(bn2.Count), bn2);
    }

    public RgbBands FromActual(int[] actualBandArray)
    {
        // Returns this unchanged only when each stored band b lies inside the array and
        // actualBandArray[b] equals b.
        foreach (var band in _bands)
        {
            if (band >= actualBandArray.Length || band != actualBandArray[band])
            {
                return new RgbBands(GetClosest(actualBandArray, 0), GetClosest(actualBandArray, 1), GetClosest(actualBandArray, 2));
            }
        }
        return this;
    }

    private int GetClosest(int[] actualBandArray, int band)
    {
        int expected = Get(band);
        // Searches outward from the expected index, lower side first, and returns the first entry
        // that is not negative; it returns that entry, not its index. For [0, -1, 2] with expected
        // 1, distance 0 finds -1 twice, then distance 1 returns 0.
        for (int i = 0; i < actualBandArray.Length; i++)
        {
            var lower = expected - i;
            if (lower >= 0 && lower < actualBandArray.Length)
            {
                var attempt = actualBandArray[lower];
                if (attempt >= 0) return attempt;
            }
            var upper = expected + i;
            if (upper >= 0 && upper < actualBandArray.Length)
            {
                var attempt = actualBandArray[upper];
                if (attempt >= 0) return attempt;
            }
        }

        // Falls back to 0 when no entry is non-negative.
        return 0;
    }
}
