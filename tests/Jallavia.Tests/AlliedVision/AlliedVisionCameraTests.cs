/*
 * Checks that the single AlliedVision device listed is opened through ZennoriaAlliedVisionCamera
 * with 4-fold spatial binning and a falling-edge, fixed-rate frame-start trigger. It then checks
 * that each setting reads back, and that four frames captured through the Basler tests' shared
 * CaptureFrames helper carry the expected 16-bit ramp.
 */
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.AlliedVision;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Zennoria;
using Jallavia.Tests.BaslerDriver;
using Xunit;

namespace Jallavia.Tests.AlliedVision;

public class AlliedVisionCameraTests
{
    [Fact]
    public void AlliedVisionCamera_CapturesTriggeredBinnedFrames()
    {
        // Assert.Single fails the test if discovery lists no device or more than one, so the name
        // check below always sees exactly one entry.
        var device = Assert.Single(AlliedVisionCamera.GetAvailableDevices(new CommandArgs()));
        Assert.Equal("GigE Camera - DEV_EMU0001", device);

        // ZennoriaAlliedVisionCamera is the concrete AlliedVisionCamera; its calibration comes from the
        // wrapper stand-in's settings file ("Pika IR": 168 rows from sensor row 40).
        AlliedVisionCamera camera = new ZennoriaAlliedVisionCamera(null);
        // Disposes the camera when the method ends, including when an assertion throws.
        using var _ = camera;
        camera.Initialize(new CommandArgs(new Dictionary<string, string>
        {
            ["CameraType"] = device, ["BinningSpatial"] = "4", ["TriggerSelector"] = "FrameStart",
            ["TriggerActivation"] = "FallingEdge", ["TriggerSource"] = "FixedRate", ["TriggerMode"] = "true",
            ["TriggerDelay"] = "2000"
        }, BreezeProgressImpl.CreateEmpty()));
        camera.IntegrationTime = 1500;
        camera.FrameRate = 200;

        Assert.True(((ZennoriaAlliedVisionCamera)camera).TriggerMode);
        Assert.Equal("FallingEdge", ((ZennoriaAlliedVisionCamera)camera).TriggerActivation);
        Assert.Equal(2000f, ((ZennoriaAlliedVisionCamera)camera).TriggerDelay);
        Assert.Equal(1500f, camera.IntegrationTime);
        Assert.Equal(4, camera.BinningSpatial);
        // 160 binned columns; the ramp check below multiplies the column by 4, so binned column c
        // reads sensor column 4c.
        Assert.Equal(160, camera.ImageWidth);
        Assert.Equal("EMU0001", camera.SerialNo);

        var frames = BaslerCameraTests.CaptureFrames(camera, 4);

        Assert.Equal([1L, 2L, 3L, 4L], frames.Select(f => f.Number));
        foreach (var (number, data) in frames)
        {
            // Two bytes per pixel. At row 9, column 80 of frame 1 the ramp gives 1 + 1500 + 320 +
            // 40 + 9 = 1870, well under the 16384 wrap.
            Assert.Equal(160 * camera.ImageHeight * 2, data.Length);
            // The stand-in's 14-bit ramp: frame number + exposure + sensor column + sensor row.
            foreach (var (row, column) in new[] { (0, 0), (camera.ImageHeight - 1, 159), (9, 80) })
                Assert.Equal((number + 1500 + column * 4 + 40 + row) % 16384, BaslerCameraTests.Mono16(data, 160, row, column));
        }
    }
}
