using Jallavia.Breeze.Api;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Teledyne;
using Jallavia.Tests.Runtime;
using Xunit;

namespace Jallavia.Tests.Teledyne;

/// <summary>
/// TeledyneCamera on the Sapera LT stand-in: server "Linea_Mono_1" is a Mono8 line-scan camera
/// 256 pixels wide, "Genie_Color_1" a 64 x 48 RGGB area camera.
/// </summary>
public class TeledyneCameraTests
{
    private static TeledyneCamera Open(string server)
    {
        var camera = new TeledyneCamera(null);
        camera.Initialize(new CommandArgs(new Dictionary<string, object> { ["CameraType"] = server }));
        return camera;
    }

    private static List<byte[]> Capture(Camera camera, int frameCount)
    {
        var frames = new List<byte[]>();
        camera.Capture(line => frames.Add(line.PixelData.Data.ToArray()), frameCount, new ManualResetEventSlim());
        return frames;
    }

    [Fact]
    public void ListsCameraServers_AndCapturesMonoLines()
    {
        var devices = TeledyneCamera.GetAvailableDevices(new CommandArgs());
        Assert.Equal(["Linea_Mono_1", "Genie_Color_1"], devices.Select(d => d.Id));
        Assert.Equal("Linea M256 S/N: LM0001", devices[0].DisplayName);
        Assert.Equal("Top (Genie C64) S/N: GC0001", devices[1].DisplayName);

        using var camera = Open(devices[0].Id);
        Assert.Equal(CameraCaptureType.Linescan, camera.Type);
        Assert.Equal(256, camera.ImageWidth);
        Assert.Equal(DataSize.Byte, camera.DataSize);
        Assert.Equal(255f, camera.MaxSignal);
        // A line camera's frame rate is its line rate; 100 lines/s leaves each of the two buffers
        // 20 ms before the grab overwrites it.
        camera.FrameRate = 100;
        Assert.Equal(100f, camera.FrameRate);

        var frames = Capture(camera, 10);
        Assert.Equal(10, frames.Count);
        foreach (var frame in frames)
        {
            // One line per frame: the stand-in's diagonal ramp over the pixels.
            Assert.Equal(256, frame.Length);
            for (int x = 1; x < 256; x++)
                Assert.Equal((frame[0] + x) & 0xFF, frame[x]);
        }
    }

    [Fact]
    public void Runtime_StartsTheBayerCameraFromItsWorkspaceAndReadsEachRowAsThreeBands()
    {
        using var runtime = RuntimeTests.StartRuntime(
            """<cameras selected="TeledyneCamera"><TeledyneCamera><type>Genie_Color_1</type></TeledyneCamera></cameras>""");
        var camera = runtime.GetCamera(0);
        Assert.Equal(CameraCaptureType.Snapshot, camera.Type);
        Assert.Equal("450;530;600", camera.Wavelengths);

        var frame = new CameraReader().CaptureFrames(camera, 1)[0];

        // Each image row becomes one frame of blue, green and red: the scene's colour plus the
        // stand-in's ramp modulo 16.
        Assert.Equal((3, 64), (frame.Rows.Value, frame.Columns.Value));
        foreach (var pixel in new[] { 10, 41 })
        {
            Assert.InRange(frame[0, pixel], 40, 55);
            Assert.InRange(frame[2, pixel], 200, 215);
        }
    }
}
