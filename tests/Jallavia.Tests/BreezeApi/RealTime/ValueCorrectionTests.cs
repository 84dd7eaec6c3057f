using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Xunit;

namespace Jallavia.Tests.BreezeApi.RealTime;

public class ValueCorrectionTests
{
    /// <summary>
    /// A frame narrowed to one band (as three RGB bands clamped to a camera's last band give) has no
    /// neighbour in a pixel's column, so a flagged pixel becomes 0, the last one too.
    /// </summary>
    [Fact]
    public void SingleBandFrame_FlaggedLastPixelBecomesZero()
    {
        var mask = new RtFrame(new FloatMatrix([[0f, 1f, 0f, 1f]]));
        var pixels = new ValueCorrectionPixels(mask);
        pixels.AddFromFrame(mask);
        var frame = new FloatMatrix([[5f, 6f, 7f, 8f]]);

        new ValueCorrectionRtModule(pixels, new MaxSignal(4095)).Apply(frame, 0);

        Assert.Equal([5f, 0f, 7f, 0f], frame.Data);
    }
}
