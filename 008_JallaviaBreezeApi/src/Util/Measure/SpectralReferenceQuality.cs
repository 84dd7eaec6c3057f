/*
 * Holds a reference's frame statistics and the outcome of its quality check. The constructor pulls
 * cached statistics from the reference and derives the largest line deviation relative to max
 * signal. Subclasses then call CheckQuality, which runs the shared line-variation check and their
 * own CheckQualityLocal, and turns any exception into an Error state with its message.
 * CreateResultFields and CreateDescription render the results as name=value fields and indented
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Util.Measure;

public abstract class SpectralReferenceQuality {
    public FloatMatrix StDevLines { get; }
    public float StdErrLinesMaxPercent { get; }
    public FrameStatistics.Top95Summary MaxValues { get; }
    public FrameStatistics.DistributionSummary CubeStats { get; }
    public ReferenceState State { get; set; } = ReferenceState.None;
    public virtual string Message => _message;
    public int[] Edges { get; }

    public enum ReferenceState {
        None,
        Good,
        Error,
        Warning
    }
    private string _message;

    protected abstract void CheckQualityLocal(MaxSignal maxSignal, MeasurementSettings measurementSettings);

    protected SpectralReferenceQuality(SpectralReference reference, MaxSignal maxSignal, int[] edges) {
        // A reference without frames gets no statistics and starts in Error, which CheckQuality
        // later leaves unchanged.
        if (reference.Count > 0) {
            Edges = edges;

            var statistics = reference.Stastistics(maxSignal);
            MaxValues = statistics.Top95Stats;
            CubeStats = statistics.CubeStats;
            StDevLines = statistics.StDevLines;
            // A fraction, not a percentage. For example, a largest deviation of 40 with a max
            // signal of 4000 gives 0.01.
            StdErrLinesMaxPercent = GetMax(StDevLines, edges) / maxSignal.Value;
        }
        else {
            _message = "No reference frames available";
            State = ReferenceState.Error;
        }
    }

    /// <summary>
    /// With no edges, the whole matrix is used. Otherwise lines run from edges[0] inclusive to
    /// edges[1] exclusive, and the running max starts at 0, so an empty range yields 0.
    /// </summary>
    private static float GetMax(FloatMatrix stDevLines, int[] edges) {
        if (edges == null) {
            return stDevLines.Max();
        }
        var max = 0f;
        var data = stDevLines.Data;
        for (var lineIndex = edges[0]; lineIndex < edges[1]; lineIndex++) {
            max = MathF.Max(max, data[lineIndex]);
        }
        return max;
    }

    internal protected void CheckQuality(MaxSignal maxSignal, MeasurementSettings measurementSettings) {
        // A non-None state means the check already ran or the constructor already failed, so the
        // state is kept.
        if (State != ReferenceState.None) {
            // Already checked
            return;
        }
        try {
            // Set to Good first so a passing run ends Good. Any exception from the checks below
            // replaces it with Error.
            State = ReferenceState.Good;
            _message = "";
            if (measurementSettings.QualityCheckEnabled) {
                if (StdErrLinesMaxPercent > measurementSettings.MaxLineVariation) {
                    // The limit is a fraction, so 0.05 reads as 5% in the message.
                    throw new Exception($"Variation over lines is higher than {measurementSettings.MaxLineVariation * 100}%");
                }

                CheckQualityLocal(maxSignal, measurementSettings);
            }
        }
        catch (Exception e) {
            _message = e.Message;
            State = ReferenceState.Error;
        }
    }

    /// <summary>
    /// Ceiling division: 10 matrices in steps of 3 gives (10 + 2) / 3 = 4.
    /// </summary>
    protected static int ActualSteps(FloatMatrix[] matrix, int steps) => (matrix.Length + steps - 1) / steps;

    public List<string> CreateResultFields() {
        var fields = new List<string> {
            $"Type={GetType().Name}",
            $"State={State}",
            "Message=" + _message,
            "StderrLines=" + RtDataFormat.ToString(StdErrLinesMaxPercent),
        };
        if (this is WhiteReferenceQuality q) {
            fields.Add("StderrPixels=" + RtDataFormat.ToString(q.StderrPixelsMaxPercent));
        }

        if (CubeStats != null && MaxValues != null) {
            fields.Add("Min=" + RtDataFormat.ToString(CubeStats.Min));
            fields.Add("Mean=" + RtDataFormat.ToString(CubeStats.Mean));
            fields.Add("Median=" + RtDataFormat.ToString(CubeStats.Median));
            fields.Add("Max=" + RtDataFormat.ToString(CubeStats.Max));
            fields.Add("Std=" + RtDataFormat.ToString(CubeStats.Std));
            fields.Add("StdError=" + RtDataFormat.ToString(CubeStats.StdError));
            fields.Add($"SaturatedPixels={MaxValues.SaturatedPixels}");
            fields.Add($"TotalSaturated={MaxValues.TotalSaturated}");
        }

        return fields;
    }

    public StringBuilder CreateDescription() {
        var sb = new StringBuilder();

        foreach (var field in CreateResultFields()) {
            var parts = field.Split('=', 2);
            // Fields with empty values are skipped, such as Message after a passing check.
            // Splitting at the first '=' keeps any '=' inside a value.
            if (parts[1].Length == 0) {
                continue;
            }
            if (sb.Length > 0) {
                sb.Append('\n');
            }
            sb.Append("  ");
            sb.Append(parts[0]);
            sb.Append(" = ");
            sb.Append(parts[1]);
        }

        return sb;
    }

    public override string ToString() => CreateDescription().ToString();
}
