using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// Gives a new sample the reference (known) values of the measurement's stored sample that lies
/// closest to it, for the values the new sample does not have yet.
/// </summary>
public static class ReferenceValueCopier
{
    public static void SetClosest(Measurement measurement, Sample sample)
    {
        if (measurement?.RootSample == null || sample == null)
            return;

        Sample closest = null;
        var best = long.MaxValue;
        measurement.RootSample.ForEverySample(candidate =>
        {
            if (candidate == sample || candidate.IsRoot)
                return;
            var distance = Math.Abs(candidate.StartLine - sample.StartLine) + Math.Abs(candidate.EndLine - sample.EndLine);
            if (distance < best)
            {
                best = distance;
                closest = candidate;
            }
        });

        if (closest != null)
            sample.SetValuesIfMissing(closest);
    }
}
