using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.IDS;
using Xunit;

namespace Jallavia.Tests.IDS;

/// <summary>
/// IDSCamera on the DorleMex Peak stand-in: one GigE colour camera with a 1936 x 1216 RGGB sensor
/// whose scene is red 200, green 120, blue 40, each plus a ramp of 0..15.
/// </summary>
public class IdsCameraTests
{
    private static IDSCamera Open(params (string Key, object Value)[] settings)
    {
        var device = Assert.Single(IDSCamera.GetAvailableDevices(new CommandArgs()));
        var arguments = new Dictionary<string, object>
        {
            ["CameraType"] = device.Id,
            ["TriggerSelector"] = "ExposureStart",
            ["TriggerActivation"] = "RisingEdge",
            ["TriggerSource"] = "Line0",
            ["TriggerMode"] = false
        };
        // Later settings overwrite the defaults above, since the indexer replaces an existing key.
        foreach (var (key, value) in settings)
            arguments[key] = value;

        var camera = new IDSCamera(null);
        camera.Initialize(new CommandArgs(arguments));
        return camera;
    }

    private static List<byte[]> Capture(Camera camera, int frameCount)
    {
        var frames = new List<byte[]>();
        camera.Capture(line => frames.Add(line.PixelData.Data.ToArray()), frameCount, new ManualResetEventSlim());
        return frames;
    }

    /// <summary>Low bytes of the 16-bit samples of band plane <paramref name="band"/>.</summary>
    private static byte[] Plane(byte[] frame, int band, int width) =>
        Enumerable.Range(0, width).Select(x => frame[band * 2 * width + 2 * x]).ToArray();

    [Fact]
    public void Snapshot_DeliversEachRowOfTheRoiAsThreeBandPlanes()
    {
        using var camera = Open(("CaptureType", "TopView"), ("SpatialROIX", "64-128"), ("SpatialROIY", "10-42"));
        // ROI ranges end exclusive: "64-128" gives 64 columns and "10-42" gives 32 lines.
        Assert.Equal(64, camera.ImageWidth);
        Assert.Equal(32, camera.ImageLines);
        Assert.Equal("64-128", camera.SpatialROI);
        Assert.Equal("10-42", camera.SpatialROIY);
        Assert.DoesNotContain("No reconnect", camera.Warnings);

        // Listing devices while the camera is open leaves the library, and so the camera, working.
        Assert.Single(IDSCamera.GetAvailableDevices(new CommandArgs()));

        // Two snapshots of 32 rows each, delivered one row per frame.
        var frames = Capture(camera, 2 * 32);
        Assert.Equal(64, frames.Count);
        foreach (var frame in frames)
        {
            // 64 pixels x 3 bands x 2 bytes = 384 bytes per row.
            Assert.Equal(64 * 3 * 2, frame.Length);
            // Planes run blue, green, red; each is its scene value plus the 0..15 ramp, so blue
            // lies in 40..55.
            Assert.All(Plane(frame, 0, 64), b => Assert.InRange(b, 40, 55));
            Assert.All(Plane(frame, 1, 64), g => Assert.InRange(g, 120, 135));
            Assert.All(Plane(frame, 2, 64), r => Assert.InRange(r, 200, 215));
            // Every high byte is zero because the 8-bit values fill only the low byte of each
            // sample.
            Assert.All(Enumerable.Range(0, 64 * 3), i => Assert.Equal(0, frame[2 * i + 1]));
        }
    }

    [Fact]
    public void Snapshot_MovesTheRoiFromAHighOffsetToAWiderRangeStartingLower()
    {
        using var camera = Open(("CaptureType", "TopView"), ("SpatialROIX", "1800-1896"), ("SpatialROIY", "1100-1132"));

        // A 1000-wide ROI at the old offset 1800 would end past the 1936-pixel sensor, and 600
        // lines at 1100 would end past 1216, so the new range fits only once the offset has moved
        // down.
        camera.SpatialROI = "0-1000";
        camera.SpatialROIY = "0-600";

        Assert.Equal("0-1000", camera.SpatialROI);
        Assert.Equal("0-600", camera.SpatialROIY);
    }

    [Fact]
    public void LineScan_ReferencesAreFullScaleForWhiteAndZeroForDark()
    {
        using var camera = Open(("CaptureType", "Linescan"), ("SpatialROIX", "0-32"));

        camera.OnTakeWhiteReference();
        foreach (var frame in Capture(camera, 3))
            Assert.All(Enumerable.Range(0, 3), band => Assert.All(Plane(frame, band, 32), b => Assert.Equal(255, b)));

        camera.CloseShutter();
        // A closed shutter gives zero in every byte, high bytes included.
        Assert.All(Capture(camera, 3), frame => Assert.All(frame, b => Assert.Equal(0, b)));
    }

    [Fact]
    public void LineScan_DeliversOneDemosaicedLinePerTwoRowBuffer()
    {
        using var camera = Open(("CaptureType", "Linescan"), ("OffsetY", 700), ("SpatialROIX", "0-32"));
        // A line-scan buffer is two sensor rows, one RGGB cell high, starting at row 700.
        Assert.Equal(2, camera.ImageLines);
        Assert.Equal(32, camera.ImageWidth);
        Assert.Equal(700, camera.OffsetY);

        var frames = Capture(camera, 20);
        Assert.Equal(20, frames.Count);
        foreach (var frame in frames)
        {
            Assert.Equal(32 * 3 * 2, frame.Length);
            var (blue, green, red) = (Plane(frame, 0, 32), Plane(frame, 1, 32), Plane(frame, 2, 32));
            for (int x = 0; x < 32; x += 2)
            {
                // Red from (row 0, even pixel), blue from (row 1, odd pixel): the scene's ramp at the
                // sensor position, the same for both pixels of the cell; green is the mean of two.
                var ramp = red[x] - 200;
                Assert.InRange(ramp, 0, 15);
                // Worked: ramp 14 gives blue 40 + 0 = 40 and green 135; ramp 15 gives blue 41 and
                // green 120.
                Assert.Equal(40 + ((ramp + 2) & 15), blue[x]);
                Assert.Equal(120 + ((ramp + 1) & 15), green[x]);
                Assert.Equal((red[x], green[x], blue[x]), (red[x + 1], green[x + 1], blue[x + 1]));
            }
        }
    }
}
