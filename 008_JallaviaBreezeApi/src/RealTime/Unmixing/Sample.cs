using System.Globalization;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Unmixing;

/// <summary>
/// Spectra to unmix (frames with one row per band) with their wavelengths, and the wavelength-region
/// helpers that crop them to the regions a model uses.
/// </summary>
public class Sample
{
    public float[] wavelength;

    public Sample(float[] wavelength, List<RtFrame> frames)
    {
        this.wavelength = wavelength;
        Frames = frames;
    }

    public List<RtFrame> Frames { get; private set; }

    /// <summary>Wavelength range, both ends inclusive, e.g. 460 to 980.</summary>
    public readonly record struct WavelengthRegion(float Min, float Max)
    {
        public bool Within(float wavelength) => wavelength >= Min && wavelength <= Max;
    }

    /// <summary>Band index range, both ends inclusive: Size is Stop - Start + 1.</summary>
    public readonly record struct BandRegion(int Start, int Stop)
    {
        public int Size => Stop - Start + 1;
    }

    /// <summary>A new sample holding only the bands inside the regions, in band order.</summary>
    public Sample Crop(List<WavelengthRegion> regions)
    {
        var bandRegions = WavelengthStartEnd(regions, wavelength);
        var rows = bandRegions.Sum(r => r.Size);
        var frames = new List<RtFrame>(Frames.Count);
        foreach (var frame in Frames)
        {
            var source = frame.GetFloatMatrix(0).Matrix;
            var cropped = Matrix<float>.Build.Dense(rows, source.ColumnCount);
            var row = 0;
            foreach (var region in bandRegions)
            {
                cropped.SetSubMatrix(row, 0, source.SubMatrix(region.Start, region.Size, 0, source.ColumnCount));
                row += region.Size;
            }
            frames.Add(new RtFrame(new FloatMatrix(cropped)));
        }
        return new Sample(WavelengthCrop(bandRegions, wavelength), frames);
    }

    public void CleanUp()
    {
        Frames?.ForEach(f => f.CleanUp());
        Frames = null;
        wavelength = null;
    }

    /// <summary>
    /// Regions of a model module: the vector parameter prefix + "range" holds min,max pairs; a text
    /// parameter holds "min:max" pairs separated by ';' (as the function's "range", e.g. "460:980").
    /// </summary>
    public static List<WavelengthRegion> ParseRegions(RtModelParameters.RtModuleSetup setup, string prefix = "")
    {
        var name = prefix + "range";
        var regions = new List<WavelengthRegion>();
        if (!setup.HasParameter(name))
            return regions;
        if (setup.GetParameter(name) is RtModelParameters.RtParameterVector)
        {
            var values = setup.GetVectorFloat(name);
            for (var i = 0; i + 1 < values.Length; i += 2)
                regions.Add(new WavelengthRegion(values[i], values[i + 1]));
            return regions;
        }

        foreach (var pair in setup.GetString(name).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var minMax = pair.Split(':');
            regions.Add(new WavelengthRegion(float.Parse(minMax[0], CultureInfo.InvariantCulture),
                float.Parse(minMax[1], CultureInfo.InvariantCulture)));
        }
        return regions;
    }

    /// <summary>Band ranges of the regions in the given wavelengths; regions holding no band are left out.</summary>
    public static List<BandRegion> WavelengthStartEnd(List<WavelengthRegion> regions, float[] wavelengths)
    {
        var result = new List<BandRegion>();
        foreach (var region in regions)
        {
            var start = Array.FindIndex(wavelengths, region.Within);
            var stop = Array.FindLastIndex(wavelengths, region.Within);
            if (start >= 0)
                result.Add(new BandRegion(start, stop));
        }
        return result;
    }

    /// <summary>The regions as they fall on the bands: from the first to the last wavelength inside each.</summary>
    public static List<WavelengthRegion> UpdateRange(List<BandRegion> bandRegions, float[] wavelengths) =>
        bandRegions.Select(r => new WavelengthRegion(wavelengths[r.Start], wavelengths[r.Stop])).ToList();

    /// <summary>The wavelengths inside the band regions, in order.</summary>
    public static float[] WavelengthCrop(List<BandRegion> bandRegions, float[] wavelengths) =>
        bandRegions.SelectMany(r => wavelengths[r.Start..(r.Stop + 1)]).ToArray();

    /// <summary>Copies the region's rows of frame into the first rows of target.</summary>
    public static void CopyRegion(Matrix<float> frame, Matrix<float> target, BandRegion region)
    {
        frame.SubMatrix(region.Start, region.Size, 0, frame.ColumnCount).CopyTo(target);
    }
}
