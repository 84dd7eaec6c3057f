using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Entry.Measurements;

/// <summary>
/// Shared settings for processing a stored measurement again (applying workflow changes).
/// </summary>
public static class ApplyChangesHandler
{
    /// <summary>
    /// Chunks the frame predictor works in when it processes a stored measurement.
    /// </summary>
    public const int DefaultChunks = 5;

    /// <summary>
    /// The measurement's max signal from its metadata ("MaxSignal"), else estimated from its data
    /// (MaxSignal.FromMaxValue) and, with addToMetaData, recorded in the metadata.
    /// </summary>
    public static MaxSignal GetOrCalculateMaxSignal(Measurement measurement, RgbBands rgbBands, bool addToMetaData = true)
    {
        var stored = measurement.MetaDataProperties.GetNumberFloat("MaxSignal");
        if (stored > 0) return new MaxSignal(stored);

        var maxSignal = MaxSignal.FromMaxValue(measurement, rgbBands);
        if (addToMetaData) measurement.MetaDataProperties.Add("MaxSignal", maxSignal.Value);
        return maxSignal;
    }
}
