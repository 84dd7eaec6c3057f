using System.IO;
using Jallavia.Breeze.Api.RealTime;

namespace Jallavia.Breeze.Api.Entry.Measurements;

public static class MeasurementHelper
{
    /// <summary>
    /// The reference type of the first measurement that has references; None when none has any.
    /// </summary>
    public static RtFramePredictor.ReferenceTypeEnum AnyMeasurementHasReferences(List<Measurement> measurements) =>
        measurements.FirstOrDefault(m => m.HasAnyReferences)?.ReferenceType() ?? RtFramePredictor.ReferenceTypeEnum.None;

    /// <summary>
    /// True when the raw file belongs to a measurement: its measurement file (same name, ".xml")
    /// lies beside it.
    /// </summary>
    public static bool IsMeasurement(string rawFile) =>
        rawFile != null && File.Exists(Path.ChangeExtension(rawFile, ".xml"));
}
