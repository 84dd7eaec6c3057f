using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Sony;
using OpenCvSharp;
using Xunit;
using static Jallavia.Hardware.Sony.SCRSDK;

namespace Jallavia.Tests.Sony;

/// <summary>
/// SonyCamera on the native stand-in (stubs/SonyCameraRemoteSdkWrapper): the stand-in's picture
/// has blue ramping over the columns, green over the rows and red from the bulb exposure.
/// </summary>
public class SonyCameraTests
{
    [Fact]
    public void SonyCamera_ConnectsSetsDriveModeAndStreamsPictureRows()
    {
        var device = Assert.Single(SonyCamera.GetAvailableDevices(new CommandArgs()));
        Assert.Equal("Remote SDK stand-in camera (s/n: 1000000)", device.Id);

        using (var camera = new SonyCamera(null))
        {
            // Skipping 100 frames makes the first delivered frame picture row 100, hence row = 100
            // + f below.
            camera.Initialize(new CommandArgs(new Dictionary<string, string> { ["CameraType"] = device.Id, ["NumberOfFrameToSkipStart"] = "100" }));
            Assert.True(camera.HasDownloadedSettingsFile);
            Assert.Equal("1000000", camera.SerialNo);
            Assert.Equal(6236, camera.ImageLines);

            Assert.Equal(1ul, camera.GetDriveMode().Value);
            Assert.Equal(87, camera.GetBatteryPercentageRemaining());
            camera.SetDriveMode((CrDriveMode)3);
            Assert.Equal(3ul, camera.GetDriveMode().Value);
            Assert.Contains(CrDevicePropertyCode.CrDeviceProperty_DriveMode, camera.LastChangedCodes);

            var frames = new List<ushort[]>();
            camera.OpenShutter();
            camera.Capture(line => frames.Add(ToShorts(line.PixelData)), 3, new ManualResetEventSlim());

            Assert.Equal(3, frames.Count);
            for (int f = 0; f < frames.Count; f++)
            {
                var frame = frames[f];
                Assert.Equal(camera.ImageWidth * camera.ImageHeight, frame.Length);
                int row = 100 + f;
                foreach (var x in new[] { 0, 4751, 9503 })
                {
                    // Blue ramps to 255 over the columns; for x = 4751, 4751 * 255 / 9503 = 127,
                    // allowed ±3.
                    Assert.InRange(frame[x], x * 255 / 9503 - 3, x * 255 / 9503 + 3);
                    // The green plane starts at 9504 and follows the row: row 100 gives 100 * 255
                    // / 6335 = 4.
                    Assert.InRange(frame[9504 + x], row * 255 / 6335 - 3, row * 255 / 6335 + 3);
                    // Two seconds of bulb exposure: one level per 16 ms.
                    Assert.InRange(frame[2 * 9504 + x], 122, 128);
                }
            }

            // Removes the picture file the capture left behind.
            File.Delete(camera.GetPostSnapShotCaptureFile());
        }
        // Disposing the camera must have released the native library handle.
        Assert.True(SonyLibHandle.IsCleanedUp());
    }

    [Fact]
    public void SonyCamera_PictureSmallerThanTheSensorFillsOnlyItsOwnRowsAndColumns()
    {
        using var camera = new SmallPictureCamera();
        var frames = new List<ushort[]>();
        camera.OpenShutter();
        camera.Capture(line => frames.Add(ToShorts(line.PixelData)), 50, new ManualResetEventSlim());

        // 48 rows per picture, so frame 49 is row 1 of the second picture.
        Assert.Equal(50, frames.Count);
        Assert.Equal(2, camera.Pictures);
        // Blue at column 63 is 10 + 63; column 64 lies past the 64-pixel-wide picture and stays 0.
        Assert.Equal(10 + 63, frames[0][63]);
        Assert.Equal(0, frames[0][64]);
        // Frame 47 is the last row of the first picture, green 20 + 47.
        Assert.Equal(20 + 47, frames[47][9504 + 5]);
        Assert.Equal(20 + 1, frames[49][9504 + 5]);
        // Column 100 is outside the picture, so its red sample is 0.
        Assert.Equal(0, frames[49][2 * 9504 + 100]);
    }

    /// <summary>
    /// Hands the camera a 64 x 48 picture: blue 10 + column, green 20 + row, red 30.
    /// </summary>
    private class SmallPictureCamera() : SonyCamera(null)
    {
        public int Pictures { get; private set; }

        public override void TakePicture()
        {
            // A fresh name per call keeps pictures from overwriting each other.
            var path = Path.Combine(Path.GetTempPath(), $"sony-small-{Guid.NewGuid():N}.png");
            using var image = new Mat(48, 64, MatType.CV_8UC3);
            for (int y = 0; y < 48; y++)
                for (int x = 0; x < 64; x++)
                    image.Set(y, x, new Vec3b((byte)(10 + x), (byte)(20 + y), 30));
            Cv2.ImWrite(path, image);
            // Setting the path and flag is what lets the base capture load this picture.
            LastDownloadedImageFilePath = path;
            HasDownloadedImage = true;
            Pictures++;
        }
    }

    private static ushort[] ToShorts(DataBuffer buffer)
    {
        // DataSize counts bytes, so the sample count is half of it.
        var values = new ushort[buffer.DataSize / 2];
        Buffer.BlockCopy(buffer.Data, buffer.DataStart, values, 0, buffer.DataSize);
        return values;
    }
}
