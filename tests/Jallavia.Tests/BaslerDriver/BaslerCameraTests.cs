/*
 * Tests BaslerCamera against the one listed Basler device: a binned Mono12 capture, wavelengths
 * with no file and from a CSV, and a frame read through CameraReader. CaptureFrames and Mono16 are
 * shared helpers that the AlliedVision tests also use. The first drives the Camera base capture
 * loop on a task; the second reads one 16-bit pixel out of a captured byte buffer.
 */
using System.Globalization;
using Jallavia.Breeze.Api;
using Jallavia.Hardware.Basler;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Xunit;

namespace Jallavia.Tests.BaslerDriver;

public class BaslerCameraTests
{
    /// <summary>Runs the Camera base capture loop and returns each frame's number and bytes.</summary>
    internal static List<(long Number, byte[] Data)> CaptureFrames(Camera camera, int count)
    {
        var frames = new List<(long, byte[])>();
        // Capture runs on a pool thread so the test thread can bound it with a timeout; the
        // callback appends each frame's number and pixel bytes in the order they arrive.
        var capture = Task.Run(() => camera.Capture(p => frames.Add((p.FrameNumber, p.PixelData.Data.ToArray())),
            count, new ManualResetEventSlim()));
        // A capture that hangs fails the test after 20 s instead of blocking the run.
        Assert.True(capture.Wait(TimeSpan.FromSeconds(20)), "capture did not finish");
        return frames;
    }

    /// <summary>
    /// A pixel's byte offset is twice its row-major index: row 1, column 2 at width 640 lies at
    /// (640 + 2) * 2 = 1284. BitConverter reads the two bytes in the machine's byte order.
    /// </summary>
    internal static int Mono16(byte[] data, int width, int row, int column) =>
        BitConverter.ToUInt16(data, (row * width + column) * 2);

    [Fact]
    public void BaslerCamera_CapturesBinnedMono12FramesFromTheListedDevice()
    {
        var device = Assert.Single(BaslerCamera.GetAvailableDevices(new CommandArgs()));
        Assert.EndsWith(" - 21000001", device.Id);

        using var camera = new BaslerCamera(null);
        camera.Initialize(new CommandArgs(new Dictionary<string, string>
        {
            ["CameraType"] = device.Id, ["BinningSpatial"] = "2", ["BinningSpectral"] = "4",
            ["WavelengthFile"] = Path.Combine(Path.GetTempPath(), "no-such-wavelength-file.csv")
        }));
        camera.IntegrationTime = 2000;
        camera.FrameRate = 100;

        // The 1280 x 1024 sensor binned 2 x 4; Initialize asks for Mono12.
        Assert.Equal(640, camera.ImageWidth);
        Assert.Equal(256, camera.ImageHeight);
        // 4095 is 2^12 - 1, the largest 12-bit value.
        Assert.Equal(4095, camera.MaxSignal);
        Assert.Equal(2000, camera.IntegrationTime);
        Assert.Equal(100, camera.FrameRate, 3);
        // Without a wavelength file the 256 rows spread from 360 nm in steps of 640/256.
        var wavelengths = camera.Wavelengths.Split(';');
        Assert.Equal(256, wavelengths.Length);
        Assert.Equal("360", wavelengths[0]);
        // The last of the 256 rows lies at 360 + 255 * 2.5 = 997.5.
        Assert.Equal(997.5, double.Parse(wavelengths[^1], CultureInfo.InvariantCulture));

        var frames = CaptureFrames(camera, 3);

        Assert.Equal([1L, 2L, 3L], frames.Select(f => f.Number));
        // Each frame is 640 * 256 * 2 = 327680 bytes. Frame 1 at row 255, column 639 gives 1 +
        // 2000 + 1278 + 1020 = 4299, which wraps to 203 under the 12-bit modulus.
        foreach (var (number, data) in frames)
        {
            Assert.Equal(640 * 256 * 2, data.Length);
            // The stand-in's ramp: frame number + exposure + sensor column + sensor row, 12 bits.
            foreach (var (row, column) in new[] { (0, 0), (0, 639), (255, 0), (100, 321), (255, 639) })
                Assert.Equal((number + 2000 + column * 2 + row * 4) % 4096, Mono16(data, 640, row, column));
        }
    }

    [Fact]
    public void BaslerCamera_WavelengthsFromAFileTakeOneLinePerRow()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "wavelength.csv");
        // 600 lines for 256 rows: every second line, decimal commas read as points.
        File.WriteAllLines(file, Enumerable.Range(0, 600).Select(i => (400 + i).ToString() + ",5"));
        using var camera = new BaslerCamera(null);
        camera.Initialize(new CommandArgs(new Dictionary<string, string>
        {
            ["CameraType"] = BaslerCamera.GetAvailableDevices(new CommandArgs())[0].Id,
            ["BinningSpectral"] = "4", ["WavelengthFile"] = file
        }));

        var wavelengths = camera.Wavelengths.Split(';');

        Assert.Equal(256, wavelengths.Length);
        Assert.Equal(["400.5", "402.5", "404.5"], wavelengths.Take(3));
        Assert.Equal("910.5", wavelengths[^1]);
    }

    [Fact]
    public void BaslerCamera_FramesReadThroughCameraReaderHaveTheSensorRowsAsBands()
    {
        using var camera = new BaslerCamera(null);
        camera.Initialize(new CommandArgs(new Dictionary<string, string>
        {
            ["CameraType"] = BaslerCamera.GetAvailableDevices(new CommandArgs())[0].Id, ["BinningSpatial"] = "2", ["BinningSpectral"] = "4"
        }));
        camera.IntegrationTime = 2000;

        var frame = new CameraReader().CaptureFrames(camera, 1)[0];

        var number = frame.PixelLine.FrameNumber;
        Assert.Equal((256, 640), (frame.Rows.Value, frame.Columns.Value));
        // The frame indexer takes a row-major flat index, so row 100, column 321 is element 100 *
        // 640 + 321 = 64321.
        foreach (var (row, column) in new[] { (0, 0), (100, 321), (255, 639) })
            Assert.Equal((number + 2000 + column * 2 + row * 4) % 4096, frame[row * 640 + column]);
    }
}
