using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.MultiCamera.PostProcessing;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Runtime;
using Jallavia.Tests.Runtime;
using Xunit;

namespace Jallavia.Tests.BreezeApi.Jobs;

/// <summary>
/// Two Basler stand-in cameras that a workspace configures in Parallel mode, merged by the
/// runtime's MultiCamera and captured through CameraReader as the program does.
/// </summary>
[Collection("BreezeWorkflow")]
public class MultiCameraTests
{
    private static BreezeRuntime Runtime(string mode, string basler2 = RuntimeTests.Basler) =>
        RuntimeTests.StartRuntime($"""<cameras selected="Basler" mode="{mode}">{RuntimeTests.Basler}</cameras><cameras2 selected="Basler">{basler2}</cameras2>""");

    [Fact]
    public void ParallelCamerasAreMergedSideBySideAndTheMergedCubeRotates()
    {
        using var runtime = Runtime("Parallel");
        runtime.GetCamera(0).IntegrationTime = 1000;
        runtime.GetCamera(1).IntegrationTime = 2000;
        var camera = Assert.IsAssignableFrom<MultiCamera>(runtime.GetCamera(null));

        var file = new CameraReader().CaptureFramesInMemory(camera, 3);
        var frames = file.ReadFrames();

        // 1280 x 1024 sensors binned 4 x 4 (the nearest vertical binning allowed): two lines of 320 pixels side by side.
        Assert.Equal(3, frames.Count);
        Assert.All(frames, f => Assert.Equal(640, f.Columns.Value));
        Assert.All(frames, f => Assert.Equal(256, f.Rows.Value));
        // The stand-in's ramp: frame number + exposure + sensor column + sensor row; each half restarts at column 0.
        foreach (var (frame, number) in frames.Select((f, i) => (f, i + 1L)))
            foreach (var (band, pixel) in new[] { (0, 0), (5, 100), (255, 319) })
            {
                Assert.Equal(number, frame.FrameNumber);
                Assert.Equal((number + 1000 + pixel * 4 + band * 4) % 4096, frame[(WavelengthIndex)band, (PixelIndex)pixel]);
                Assert.Equal((number + 2000 + pixel * 4 + band * 4) % 4096, frame[(WavelengthIndex)band, (PixelIndex)(320 + pixel)]);
            }

        // Rotated left: the merged line's last pixel becomes the first line, and lines become pixels.
        var rotated = TransformRotate.RotateLeft(BreezeProgressImpl.CreateEmpty(), file);
        Assert.Equal(3, rotated.Width.Value);
        Assert.Equal(640, rotated.FrameList.Count);
        Assert.Equal(frames[2][(WavelengthIndex)7, (PixelIndex)639], rotated.FrameList[0][(WavelengthIndex)7, (PixelIndex)2]);
        Assert.Equal(frames[0][(WavelengthIndex)7, (PixelIndex)0], rotated.FrameList[639][(WavelengthIndex)7, (PixelIndex)0]);
    }

    /// <summary>
    /// ScaleUp stacks the cameras' bands at the widest camera's width; the narrower camera's pixels are repeated.
    /// </summary>
    [Fact]
    public void ScaledCamerasAreStackedBandWiseAtTheWidestWidth()
    {
        using var runtime = Runtime("ScaleUp", RuntimeTests.Basler.Replace("<binningSpatial>4</binningSpatial>", "<binningSpatial>2</binningSpatial>"));
        runtime.GetCamera(0).IntegrationTime = 1000;
        runtime.GetCamera(1).IntegrationTime = 2000;
        var camera = Assert.IsAssignableFrom<MultiCamera>(runtime.GetCamera(null));

        var frames = new CameraReader().CaptureFramesInMemory(camera, 2).ReadFrames();

        Assert.All(frames, f => Assert.Equal(640, f.Columns.Value));
        Assert.All(frames, f => Assert.Equal(512, f.Rows.Value));
        foreach (var (frame, number) in frames.Select((f, i) => (f, i + 1L)))
            foreach (var (band, pixel) in new[] { (0, 0), (5, 101), (255, 639) })
            {
                Assert.Equal((number + 1000 + pixel / 2 * 4 + band * 4) % 4096, frame[(WavelengthIndex)band, (PixelIndex)pixel]);
                Assert.Equal((number + 2000 + pixel * 2 + band * 4) % 4096, frame[(WavelengthIndex)(256 + band), (PixelIndex)pixel]);
            }
    }
}
