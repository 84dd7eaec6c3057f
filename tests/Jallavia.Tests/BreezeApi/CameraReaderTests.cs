using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.InnoSpec;
using Xunit;

namespace Jallavia.Tests.BreezeApi;

public class CameraReaderTests
{
    /// <summary>
    /// The RedEye stand-in behind InnoSpecCamera reads 100 + 4 b + 2 p + n % 16 at band b, pixel p
    /// of frame n (band after band, 16 bits).
    /// </summary>
    private static float RedEye(int frame, int band, int pixel) => 100 + 4 * band + 2 * pixel + frame % 16;

    [Fact]
    public void CameraReader_CapturesCameraFramesIntoMemoryAndToAnEnviFile()
    {
        using var camera = new InnoSpecCamera(null);
        camera.Initialize(new CommandArgs());
        var reader = new CameraReader();

        var frames = reader.CaptureFrames(camera, 3);

        Assert.Equal(3, frames.Count);
        for (var n = 0; n < frames.Count; n++)
        {
            Assert.Equal((256, 320), (frames[n].Rows.Value, frames[n].Columns.Value));
            foreach (var (band, pixel) in new[] { (0, 0), (7, 30), (255, 319) })
                Assert.Equal(RedEye(n, band, pixel), frames[n][(WavelengthIndex)band, (PixelIndex)pixel]);
        }

        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "capture.raw");
        var rawFile = reader.CaptureFramesToDisk(camera, 2, file);

        var header = new RawFile(file).ReadHeader();
        Assert.Equal((2, 256, 320), (header.FrameCount.Value, header.BandCount.Value, header.LineWidth.Value));
        Assert.Equal(camera.Wavelengths.Split(';')[0], header.BandNames[0]);
        var readBack = new FrameListFromRaw(file);
        Assert.Equal(RedEye(1, 7, 30), readBack[1][(WavelengthIndex)7, (PixelIndex)30]);
        // The average that CaptureFramesToDisk forms while writing is the mean of the two frames.
        Assert.Equal((RedEye(0, 7, 30) + RedEye(1, 7, 30)) / 2, rawFile.Average()[(WavelengthIndex)7, (PixelIndex)30], 3);
    }

    /// <summary>A camera that fails before its capture has started, as when it is unplugged.</summary>
    private sealed class UnpluggedCamera() : InnoSpecCamera(null)
    {
        public override void Capture(Action<PixelLineWithTimestamp> action, int frameCount, ManualResetEventSlim captureStarted,
            bool ignoreFrames = false, bool isReferenceCapture = false) => throw new IOException("unplugged");
    }

    [Fact]
    public void CameraReader_ReportsACaptureThatFailsBeforeItStarts()
    {
        Exception error = null;
        // StartNew keeps the returned capture task unwrapped: only the call itself is awaited here.
        var capture = Task.Factory.StartNew(() => new CameraReader().CaptureLines(new UnpluggedCamera(), 1, _ => { }, errorEventHandler: e => error = e));

        Assert.True(capture.Wait(TimeSpan.FromSeconds(30)), "CaptureLines still waits for the start");
        Assert.IsType<IOException>(error);
    }
}
