using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Strategy;

/// <summary>
/// Decides per line when a measurement starts, stops and counts as valid.
/// </summary>
public interface IMeasurementStrategy
{
    bool ShouldStartMeasurement(SampleInLine line, int maxLines);

    bool ShouldStopMeasurement(int maxLines, RtObjectIdentification.FrameStacksAndSamplePixelCount currentFrameStacks, SampleInLine line, int minArea);

    bool IsValidMeasurement(RtObjectIdentification.FrameStacksAndSamplePixelCount currentFrameStacks,
        int minArea);

    ISpatialObject BaseArea { get; }
    bool IsPartial { get; }
    int GetNextObjectStartLine();

    /** Indicates whether to do a crop or full image copy */
    bool CropImage { get; }

    /// <summary>
    /// Called after a measurement has been applied.
    /// </summary>
    void Applied();

    /**Clean up everything and return to initial state */
    void Release();

    /// <summary>
    /// Frees resources. Release, by contrast, resets to the initial state.
    /// </summary>
    void CleanUp();
}
