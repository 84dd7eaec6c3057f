/*
 * Quality for white intensity references: edges come from the configured edge percentage, and the
 * check runs at construction. Because the local check is empty, only the shared line-variation
 * limit applies.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Util.Measure;

public class WhiteIntensityReferenceQuality : SpectralReferenceQuality {
    public WhiteIntensityReferenceQuality(SpectralReference.WhiteIntensityReference reference, MaxSignal maxSignal, MeasurementSettings measurementSettings) : base(reference, maxSignal, WhiteReferenceQuality.GetEdgesByPercent(reference, measurementSettings.EdgePercent)) {
        CheckQuality(maxSignal, measurementSettings);
    }

    protected override void CheckQualityLocal(MaxSignal maxSignal, MeasurementSettings measurementSettings) {
    }
}
