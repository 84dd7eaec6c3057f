using Jallavia.Breeze.Api.RealTime.Unmixing;

namespace Jallavia.Breeze.Api.RealTime;

/// <summary>
/// Extension forms of the wavelength-region helpers of <see cref="Sample"/> (Sample has instance members, so
/// it cannot hold extensions); in the RealTime namespace so that every holder reaches them.
/// </summary>
public static class SampleRegionExtensions
{
    public static List<Sample.WavelengthRegion> ParseRegions(this RtModelParameters.RtModuleSetup setup, string prefix = "") =>
        Sample.ParseRegions(setup, prefix);

    public static List<Sample.BandRegion> WavelengthStartEnd(this List<Sample.WavelengthRegion> regions, float[] wavelengths) =>
        Sample.WavelengthStartEnd(regions, wavelengths);
}
