using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// An absorbance frame that can also give the reflectance it was computed from
/// (absorbance = -log10(reflectance)).
/// </summary>
public class RtFrameAbsorbance(BlockLayout blockLayout, BandCount rows, LineWidth columns, BandNames bandNames, IFrameReleasePool pool = null)
    : RtFrame(blockLayout, rows, columns, bandNames, pool)
{
    public float GetReferenceValue(int band, int x) => MathF.Pow(10f, -this[band, x]);
}
