using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Strategy;

/// <summary>
/// A measurement starts at the first line with sample pixels and stops at the next line without
/// any (or at the maximum number of lines). It counts when it holds at least minPixels sample
/// pixels (and the segmentation's minimum area).
/// </summary>
public class ByObjectIdentificationMeasurementStrategy(int minPixels) : IMeasurementStrategy
{
    public bool ShouldStartMeasurement(SampleInLine line, int maxLines) => line.Count > 0;

    public bool ShouldStopMeasurement(int maxLines, RtObjectIdentification.FrameStacksAndSamplePixelCount currentFrameStacks,
        SampleInLine line, int minArea) => line.Count == 0 || currentFrameStacks.Count >= maxLines;

    public bool IsValidMeasurement(RtObjectIdentification.FrameStacksAndSamplePixelCount currentFrameStacks, int minArea) =>
        currentFrameStacks.TotalPixelCountWithSample >= Math.Max(Math.Max(minPixels, minArea), 1);

    public ISpatialObject BaseArea => null;

    public bool IsPartial => false;

    public int GetNextObjectStartLine() => 0;

    public bool CropImage => false;

    public void Applied()
    {
    }

    public void Release()
    {
    }

    public void CleanUp()
    {
    }
}
