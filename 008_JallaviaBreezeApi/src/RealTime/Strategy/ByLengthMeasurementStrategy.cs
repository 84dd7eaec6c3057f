/*
 * Cuts measurements purely by count: every line starts one, it stops once frameCount frame stacks
 * are collected, and it is valid with at least one stack. No state is kept, so the hooks below do
 * nothing.
 */
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Strategy;

/// <summary>
/// Measurements of a fixed number of lines, one after the other, whatever the lines hold.
/// </summary>
public class ByLengthMeasurementStrategy(int frameCount) : IMeasurementStrategy
{
    public bool ShouldStartMeasurement(SampleInLine line, int maxLines) => true;

    /// <summary>
    /// With a frameCount of 0 or less, it stops at the first check.
    /// </summary>
    public bool ShouldStopMeasurement(int maxLines, RtObjectIdentification.FrameStacksAndSamplePixelCount currentFrameStacks,
        SampleInLine line, int minArea) => currentFrameStacks.Count >= frameCount;

    public bool IsValidMeasurement(RtObjectIdentification.FrameStacksAndSamplePixelCount currentFrameStacks, int minArea) =>
        currentFrameStacks.Count > 0;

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
