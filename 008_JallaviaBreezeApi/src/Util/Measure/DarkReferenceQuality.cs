using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Util.Measure;

/// <summary>
/// Quality for dark references: the shared line-variation check over the whole line.
/// </summary>
public class DarkReferenceQuality : SpectralReferenceQuality {
    public DarkReferenceQuality(SpectralReference.DarkReference reference, MaxSignal maxSignal, MeasurementSettings measurementSettings) : base(reference, maxSignal, null) {
        // Runs the check during construction, so State is final once the object exists.
        CheckQuality(maxSignal, measurementSettings);
    }

    protected override void CheckQualityLocal(MaxSignal maxSignal, MeasurementSettings measurementSettings) {
    }
}
