using System.Globalization;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Zennoria;
using Jallavia.Tests.Runtime;
using Xunit;

namespace Jallavia.Tests.Zennoria;

public class ZennoriaCameraTests
{
    [Fact]
    public void ZennoriaBaslerCamera_FromAWorkspaceAppliesTheImagerAndCalibrationOfTheCamera()
    {
        using var runtime = RuntimeTests.StartRuntime("""
            <cameras selected="ZennoriaBaslerCamera"><ZennoriaBaslerCamera><type>Basler Emulation - 21000001</type>
              <integrationTime>1000</integrationTime></ZennoriaBaslerCamera></cameras>
            """);
        var camera = runtime.GetCamera(0);

        // The stand-in's user values: imager code 8 ("Pika LF", 720 x 480, spectral binning 2), the
        // coefficients 0.0002, 1.1 and 285, OffsetY 100 and OffsetX 200.
        Assert.Equal("Pika LF", camera.GetCameraType);
        Assert.Equal((720, 240), (camera.ImageWidth, camera.ImageHeight));
        var wavelengths = camera.Wavelengths.Split(';');
        Assert.Equal(240, wavelengths.Length);
        // Band i is centred on sensor row 100 + 2i + 0.5.
        foreach (var i in new[] { 0, 239 })
        {
            double y = 100 + 2 * i + 0.5;
            Assert.Equal(0.0002 * y * y + 1.1 * y + 285, double.Parse(wavelengths[i], CultureInfo.InvariantCulture), 2);
        }

        var frame = new CameraReader().CaptureFrames(camera, 1)[0];

        // Sensor column 200 + c and sensor row 100 + 2r.
        foreach (var (band, pixel) in new[] { (3, 7), (200, 650) })
            Assert.Equal((frame.PixelLine.FrameNumber + 1000 + 200 + pixel + 100 + band * 2) % 4096, frame[band, pixel]);
    }

    [Fact]
    public void ZennoriaAlliedVisionCamera_FromAWorkspaceAppliesTheCalibrationReadThroughTheWrapper()
    {
        var device = Assert.Single(ZennoriaAlliedVisionCamera.GetAvailableDevices(new CommandArgs()));
        // The camera requires the trigger elements; binning is passed on as well.
        using var runtime = RuntimeTests.StartRuntime($"""
            <cameras selected="ZennoriaAlliedVisionCamera"><ZennoriaAlliedVisionCamera><type>{device.Id}</type>
              <TriggerSelector>FrameStart</TriggerSelector><TriggerActivation>RisingEdge</TriggerActivation>
              <TriggerSource>Freerun</TriggerSource><binningSpatial>2</binningSpatial><integrationTime>500</integrationTime>
            </ZennoriaAlliedVisionCamera></cameras>
            """);
        var camera = runtime.GetCamera(0);

        // The wrapper stand-in's settings file names "Pika IR" (168 rows) from sensor row 40 and the
        // coefficients 0.0007211, 4.757857 and 698.131.
        Assert.Equal("Pika IR", camera.GetCameraType);
        Assert.Equal((320, 168), (camera.ImageWidth, camera.ImageHeight));
        var wavelengths = camera.Wavelengths.Split(';').Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(168, wavelengths.Length);
        Assert.Equal(Math.Round(0.0007211 * 40 * 40 + 4.757857 * 40 + 698.131, 2), wavelengths[0]);
        Assert.Equal(Math.Round(0.0007211 * 207 * 207 + 4.757857 * 207 + 698.131, 2), wavelengths[^1]);
        // The RGB bands come from the calibrated wavelengths of the 168 rows, not from the full sensor.
        var rgb = camera.RgbBands.Split(';').Select(int.Parse).ToArray();
        Assert.Equal(3, rgb.Length);
        Assert.All(rgb, b => Assert.InRange(b, 1, 167));

        var frame = new CameraReader().CaptureFrames(camera, 1)[0];

        // Sensor column 2c and sensor row 40 + r.
        foreach (var (band, pixel) in new[] { (5, 7), (160, 300) })
            Assert.Equal((frame.PixelLine.FrameNumber + 500 + pixel * 2 + 40 + band) % 16384, frame[band, pixel]);
    }

    [Fact]
    public void ZennoriaCameras_RejectUnknownCamerasAndImagers()
    {
        // The wrapper has no calibration for this camera id: Vimba's "not found" code.
        using var allied = new ZennoriaAlliedVisionCamera(null);
        var notFound = Assert.Throws<CodedException>(() => allied.Initialize(new CommandArgs(
            new Dictionary<string, string> { ["CameraType"] = "GigE Camera - DEV_UNKNOWN" }, BreezeProgressImpl.CreateEmpty())));
        Assert.Equal(CodedMessage.VimbaError.Code, notFound.CodedMessage.Code);

        Assert.Equal("Pika IR", ZennoriaImagerConfiguration.GetAlliedImager("Pika NIR320").Name);
        var noImager = Assert.Throws<CodedException>(() => ZennoriaImagerConfiguration.GetBaslerImager(99, "S1"));
        Assert.Equal(CodedMessage.ZennoriaError.Code, noImager.CodedMessage.Code);
        Assert.Contains("S/N S1", noImager.Message);
    }
}
