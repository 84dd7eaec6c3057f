using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Type
{
    /// <summary>
    /// The names of a frame's bands, one per row: wavelengths as text (e.g. "450.5") when the camera
    /// or header gives them, else the band indices.
    /// </summary>
    public partial class BandNames : List<string>
    {
        /// <summary>
        /// Largest distance, in the names' own unit, at which a wavelength still matches a band.
        /// </summary>
        private const double Tolerance = 10;

        public BandNames()
        {
        }

        public BandNames(IEnumerable<string> bandNames) : base(bandNames)
        {
        }

        public static BandNames FromIndex(int bandCount) =>
            new(Enumerable.Range(0, Math.Max(bandCount, 0)).Select(i => i.ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// The camera's wavelengths when there is one per image row, else the band indices.
        /// </summary>
        public static BandNames FromCamera(ICamera camera)
        {
            var names = FromSemiColonSeparatedWavelengthList(camera.Wavelengths);
            return names.Count == camera.ImageHeight ? names : FromIndex(camera.ImageHeight);
        }

        /// <summary>
        /// "450.1;451.2;452.3" gives three names; null or empty text gives none.
        /// </summary>
        public static BandNames FromSemiColonSeparatedWavelengthList(string? wavelengths)
        {
            if (string.IsNullOrWhiteSpace(wavelengths)) return new BandNames();
            return new BandNames(wavelengths.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        /// <summary>
        /// The header's "wavelength" entries when there is one per band, else the band indices.
        /// </summary>
        public static BandNames FromEvinceLayerNames(string[]? layerNames, int bandCount)
        {
            if (layerNames == null || layerNames.Length != bandCount) return FromIndex(bandCount);
            return new BandNames(layerNames);
        }

        public string Get(int index) => this[index];

        public BandCount ToBandCount() => new(Count);

        /// <summary>
        /// The names of the given bands, in the given order.
        /// </summary>
        public BandNames FromBands(int[] bands) => new(bands.Select(b => this[b]));

        public BandNames Keep(int[] bands) => FromBands(bands);

        private double Number(int index) => RtDataFormat.ToNumber(this[index]);

        public bool AllNumbers()
        {
            for (var i = 0; i < Count; i++)
            {
                if (double.IsNaN(Number(i))) return false;
            }
            return true;
        }

        /// <summary>
        /// The band's wavelength when its name is a number, else its index.
        /// </summary>
        public float GetNumberOrBand(int index)
        {
            var number = Number(index);
            return double.IsNaN(number) ? index : (float)number;
        }

        public float[] ToFloatArray()
        {
            var array = new float[Count];
            for (var i = 0; i < array.Length; i++) array[i] = GetNumberOrBand(i);
            return array;
        }

        /// <summary>
        /// First and last wavelength (or index).
        /// </summary>
        public float[] GetRange() => Count == 0 ? [0f, 0f] : [GetNumberOrBand(0), GetNumberOrBand(Count - 1)];

        /// <summary>
        /// Index of the band named exactly so (case ignored), else -1 or an exception.
        /// </summary>
        public int GetIndexByName(string name, bool throwException = true)
        {
            var index = FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0 && throwException)
                throw new ArgumentException($"Band '{name}' not found");
            return index;
        }

        private (int Index, double Distance) Closest(string name)
        {
            var exact = GetIndexByName(name, false);
            if (exact >= 0) return (exact, 0);
            var value = RtDataFormat.ToNumber(name);
            if (double.IsNaN(value)) return (-1, double.NaN);
            var best = -1;
            var bestDistance = double.MaxValue;
            for (var i = 0; i < Count; i++)
            {
                var number = Number(i);
                if (double.IsNaN(number)) continue;
                var distance = Math.Abs(number - value);
                if (distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return (best, bestDistance);
        }

        /// <summary>
        /// Index of the band whose name is, or whose wavelength is nearest, the given one; never
        /// below minValue (an unknown name gives minValue when that is 0 or more).
        /// </summary>
        public int ClosestIndexOf(string name, int minValue = -1) => Math.Max(Closest(name).Index, minValue);

        /// <summary>
        /// As ClosestIndexOf, but a wavelength farther than the tolerance from every band throws.
        /// </summary>
        public int ClosestIndexOfThrowOutsideTolerance(string name)
        {
            var (index, distance) = Closest(name);
            if (index < 0 || distance > Tolerance)
                throw new ArgumentException($"Band '{name}' is outside the band range ({this.FirstOrDefault()}-{this.LastOrDefault()})");
            return index;
        }

        /// <summary>
        /// For each of a model's variable names (wavelengths), the nearest band; null when a name
        /// is no number or lies outside the tolerance.
        /// </summary>
        public int[]? ClosestVariableIndex(string[] variableNames)
        {
            var result = new int[variableNames.Length];
            for (var i = 0; i < variableNames.Length; i++)
            {
                var (index, distance) = Closest(variableNames[i]);
                if (index < 0 || double.IsNaN(distance) || distance > Tolerance) return null;
                result[i] = index;
            }
            return result;
        }

        /// <summary>
        /// Finds the overlap of two detectors whose wavelengths are listed one after the other: end
        /// is the first band of the second detector (where the wavelength falls back), start the
        /// first band of the first detector at or above end's wavelength, and overlapEnd the last
        /// band of the second detector at or below the first detector's last wavelength. Without
        /// a fall back all three are -1.
        /// </summary>
        public (int start, int end, int overlapEnd) FindOverlap()
        {
            if (!AllNumbers()) return (-1, -1, -1);
            for (var end = 1; end < Count; end++)
            {
                if (Number(end) < Number(end - 1))
                {
                    var start = end - 1;
                    while (start > 0 && Number(start - 1) >= Number(end)) start--;
                    var overlapEnd = end;
                    while (overlapEnd + 1 < Count && Number(overlapEnd + 1) <= Number(end - 1)) overlapEnd++;
                    return (start, end, overlapEnd);
                }
            }
            return (-1, -1, -1);
        }

        /// <summary>
        /// The names without the first detector's overlapping bands (start up to end).
        /// </summary>
        public BandNames RemoveOverlap((int start, int end, int overlapSize) overlap) =>
            new(this.Where((_, i) => i < overlap.start || i >= overlap.end));

        /// <summary>
        /// ENVI header form, e.g. "wavelength = {450.1, 451.2}".
        /// </summary>
        public string ToEnviHdrString() => "wavelength = {" + string.Join(", ", this) + "}";
    }
}
