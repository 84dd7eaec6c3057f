using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Util.Measure;

/// <summary>
/// Quality for white references (captured, dynamic calibration, internal). Beside the shared
/// line-variation check, limited to the edge range from EdgePercent, it reports how much the average
/// line varies over the pixels of that range.
/// </summary>
public class WhiteReferenceQuality : SpectralReferenceQuality {
    /// <summary>
    /// Standard deviation of the average line over the pixels of the edge range, as a fraction of
    /// the max signal.
    /// </summary>
    public float StderrPixelsMaxPercent { get; }

    public WhiteReferenceQuality(SpectralReference reference, MaxSignal maxSignal, MeasurementSettings measurementSettings) : base(reference, maxSignal, GetEdgesByPercent(reference, measurementSettings.EdgePercent)) {
        if (reference.Count > 0) {
            var averageLine = reference.Stastistics(maxSignal).AverageLine.Data;
            var start = Edges?[0] ?? 0;
            var end = Edges?[1] ?? averageLine.Length;
            double sum = 0, sumSquares = 0;
            for (var i = start; i < end; i++) {
                sum += averageLine[i];
                sumSquares += (double)averageLine[i] * averageLine[i];
            }
            var count = end - start;
            if (count > 0) {
                var mean = sum / count;
                StderrPixelsMaxPercent = (float)(Math.Sqrt(Math.Max(0, sumSquares / count - mean * mean)) / maxSignal.Value);
            }
        }
        // Runs the check during construction, so State is final once the object exists.
        CheckQuality(maxSignal, measurementSettings);
    }

    /// <summary>
    /// The pixel range [start, end) left after cutting edgePercent percent of the line width from
    /// each side, e.g. 10% of 200 pixels gives [20, 180). Null (the whole line) when nothing is
    /// left or nothing is cut.
    /// </summary>
    public static int[] GetEdgesByPercent(SpectralReference reference, float edgePercent) {
        var width = reference.ReadHeader().LineWidth.Value;
        var cut = (int)(width * edgePercent / 100f);
        return cut <= 0 || 2 * cut >= width ? null : [cut, width - cut];
    }

    protected override void CheckQualityLocal(MaxSignal maxSignal, MeasurementSettings measurementSettings) {
    }
}
