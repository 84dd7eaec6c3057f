using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

/// <summary>
/// Constrained spectral unmixing settings name their expression parameter here: an intensity
/// expression over the unmixed values that may be left empty.
/// </summary>
public class ConstrainedSpectralUnmixerSegmentation
{
    public class UnxmixingExpressionParameter(bool supportEmpty) : IntensitySegmentation.IntensityExpressionParameter
    {
        public bool SupportEmpty { get; } = supportEmpty;
    }
}
