using Jallavia.Breeze.Api;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Dorvolor;
using Jallavia.Tests.Runtime;
using Xunit;

namespace Jallavia.Tests.Dorvolor;

/// <summary>DorvolorCamera on the native SpecSensor stand-in (stubs/SpecSensor, libSpecSensor.dll.so).</summary>
public class DorvolorCameraTests
{
    [Fact]
    public void Camera_ListsInitializesAndCapturesFramesMadeFromItsFeatures()
    {
        Assert.Equal(["SimCam-A", "SimCam-B"], DorvolorCamera.GetAvailableDevices(new CommandArgs()).Select(d => d.Id));

        // Bad-pixel image, one frame of 16 bands x 32 pixels: pixel 5 of band 0 is bad.
        var badPixels = Path.Combine(Directory.CreateTempSubdirectory().FullName, "badpixels.raw");
        var image = new byte[16 * 32 * 2];
        image[5 * 2] = 1;
        File.WriteAllBytes(badPixels, image);
        File.WriteAllText(Path.ChangeExtension(badPixels, ".hdr"),
            "ENVI\nsamples = 32\nlines = 1\nbands = 16\nheader offset = 0\ndata type = 12\ninterleave = bil\nbyte order = 0\n");

        using var camera = new DorvolorCamera(null!);
        camera.Initialize(new CommandArgs(new Dictionary<string, string> { ["CameraType"] = "SimCam-A", ["BpFilePath"] = badPixels }));

        // 400 fps leaves 2.5 ms per frame: the 5 ms exposure is lowered to 2.5 - 0.2 ms readout.
        camera.FrameRate = 400;
        Assert.Equal(400f, camera.FrameRate);
        Assert.Equal(2300f, camera.IntegrationTime, 0.01f);
        camera.IntegrationTime = 1500;
        Assert.Equal(1500f, camera.IntegrationTime, 0.01f);
        Assert.Equal((32, 16, 4095f), (camera.ImageWidth, camera.ImageHeight, camera.MaxSignal));
        Assert.Equal(string.Join(";", Enumerable.Range(0, 16).Select(b => $"{400 + 10 * b}.00")), camera.Wavelengths);

        var frames = new List<(long Number, byte[] Data)>();
        camera.Capture(line => frames.Add((line.FrameNumber, line.PixelData.Data.ToArray())), 5, new ManualResetEventSlim());

        Assert.Equal(5, frames.Count);
        Assert.Equal(Enumerable.Range(0, 5).Select(i => frames[0].Number + i), frames.Select(f => f.Number));
        foreach (var (number, data) in frames)
        {
            // BIL, 16 bit: band rows of 32 pixels; the stand-in's value is exposure (ms) * 100 +
            // frame number + pixel + 50 * band. The bad pixel at the edge takes its one good
            // neighbour's value (band 1).
            Assert.Equal(32 * 16 * 2, data.Length);
            for (var band = 0; band < 16; band++)
            for (var x = 0; x < 32; x++)
                Assert.Equal(150 + number + x + 50 * (band == 0 && x == 5 ? 1 : band), BitConverter.ToUInt16(data, (band * 32 + x) * 2));
        }
    }

    [Fact]
    public void Runtime_StartsTheCameraFromItsWorkspaceAndReadsItsBandRows()
    {
        using var runtime = RuntimeTests.StartRuntime(
            """<cameras selected="SpecSensor"><SpecSensor><type>SimCam-B</type><integrationTime>1500</integrationTime></SpecSensor></cameras>""");

        var captured = new CameraReader().CaptureFramesInMemory(runtime.GetCamera(0), 1);

        var frame = captured.ReadFrames()[0];
        Assert.Equal((8, 64), (frame.Rows.Value, frame.Columns.Value));
        foreach (var (band, pixel) in new[] { (1, 5), (6, 50) })
            Assert.Equal(150 + frame.PixelLine.FrameNumber + pixel + 50 * band, frame[band, pixel]);
        // Without <rgbBands> the camera's default "640;550;460" is clamped to its last band.
        Assert.Equal([7, 7, 7], captured.ReadHeader().RgbBands.Array());
    }
}
