using System.Globalization;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Zennoria;
using Jallavia.Tests.BaslerDriver;
using Xunit;
using Pylon = Basler.Pylon;

namespace Jallavia.Tests.Zennoria;

public class ZennoriaCameraTests
{
    /// <summary>Writes calibration values 1-5 into the emulated camera's user-defined values, as the maker does.</summary>
    private static void WriteUserDefinedValues(string serial, params long[] values)
    {
        using var camera = new Pylon.Camera(serial);
        camera.Open();
        for (int i = 0; i < values.Length; i++)
        {
            camera.Parameters[Pylon.PLCamera.UserDefinedValueSelector].SetValue("Value" + (i + 1));
            camera.Parameters[Pylon.PLCamera.UserDefinedValue].SetValue(values[i]);
        }
    }

    [Fact]
    public void ZennoriaBaslerCamera_AppliesTheImagerAndCalibrationFromTheCamera()
    {
        var device = Assert.Single(ZennoriaBaslerCamera.GetAvailableDevices(new CommandArgs()));
        // Imager code 8 ("Pika LF", 720 x 480, spectral binning 2) in the last byte of value 1, the
        // coefficients as float bits, then OffsetY 100 and OffsetX 200 packed into value 5.
        WriteUserDefinedValues(device.Id.Split(' ')[^1], 8 << 24, BitConverter.SingleToInt32Bits(0.0005f),
            BitConverter.SingleToInt32Bits(1.25f), BitConverter.SingleToInt32Bits(275f), (200 << 16) | 100);
        using var camera = new ZennoriaBaslerCamera(null);
        camera.Initialize(new CommandArgs(new Dictionary<string, string> { ["CameraType"] = device.Id }));
        camera.IntegrationTime = 1000;
        camera.BinningSpatial = 2;

        Assert.Equal("Pika LF", camera.GetCameraType);
        Assert.Equal(360, camera.ImageWidth);
        Assert.Equal(240, camera.ImageHeight);
        var wavelengths = camera.Wavelengths.Split(';');
        Assert.Equal(240, wavelengths.Length);
        // Band i is centred on sensor row 100 + 2i + 0.5.
        foreach (var i in new[] { 0, 119, 239 })
        {
            double y = 100 + 2 * i + 0.5;
            Assert.Equal(0.0005 * y * y + 1.25 * y + 275, double.Parse(wavelengths[i], CultureInfo.InvariantCulture), 2);
        }

        var frames = BaslerCameraTests.CaptureFrames(camera, 2);

        Assert.Equal(2, frames.Count);
        foreach (var (number, data) in frames)
        {
            Assert.Equal(360 * 240 * 2, data.Length);
            // Sensor column 200 + 2c and sensor row 100 + 2r.
            foreach (var (row, column) in new[] { (0, 0), (239, 359), (17, 101) })
                Assert.Equal((number + 1000 + 200 + column * 2 + 100 + row * 2) % 4096,
                    BaslerCameraTests.Mono16(data, 360, row, column));
        }
    }

    [Fact]
    public void ZennoriaAlliedVisionCamera_AppliesTheCalibrationReadThroughTheWrapper()
    {
        var device = Assert.Single(ZennoriaAlliedVisionCamera.GetAvailableDevices(new CommandArgs()));
        using var camera = new ZennoriaAlliedVisionCamera(null);
        camera.Initialize(new CommandArgs(new Dictionary<string, string>
        {
            ["CameraType"] = device.Id, ["TriggerSelector"] = "FrameStart", ["TriggerActivation"] = "RisingEdge",
            ["TriggerSource"] = "Freerun"
        }, BreezeProgressImpl.CreateEmpty()));
        camera.IntegrationTime = 500;
        camera.BinningSpatial = 2;

        // The wrapper stand-in's settings file names "Pika IR" (168 rows) from sensor row 40 and the
        // coefficients 0.0007211, 4.757857 and 698.131.
        Assert.Equal("Pika IR", camera.GetCameraType);
        Assert.Equal(320, camera.ImageWidth);
        Assert.Equal(168, camera.ImageHeight);
        var wavelengths = camera.Wavelengths.Split(';').Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(168, wavelengths.Length);
        Assert.Equal(Math.Round(0.0007211 * 40 * 40 + 4.757857 * 40 + 698.131, 2), wavelengths[0]);
        Assert.Equal(Math.Round(0.0007211 * 207 * 207 + 4.757857 * 207 + 698.131, 2), wavelengths[^1]);
        // The RGB bands come from the calibrated wavelengths of the 168 rows, not from the full sensor.
        var rgb = camera.RgbBands.Split(';').Select(int.Parse).ToArray();
        Assert.Equal(3, rgb.Length);
        Assert.All(rgb, b => Assert.InRange(b, 1, 167));

        var frames = BaslerCameraTests.CaptureFrames(camera, 2);

        Assert.Equal([1L, 2L], frames.Select(f => f.Number));
        foreach (var (number, data) in frames)
        {
            Assert.Equal(320 * 168 * 2, data.Length);
            foreach (var (row, column) in new[] { (0, 0), (167, 319), (40, 7) })
                Assert.Equal((number + 500 + column * 2 + 40 + row) % 16384, BaslerCameraTests.Mono16(data, 320, row, column));
        }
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
