using System.Reflection;
using System.Runtime.CompilerServices;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.Jallavia;
using OpenCvSharp;
using Xunit;

namespace Jallavia.Tests.Jallavia;

public class RgbUsbCameraTests
{
    /// <summary>
    /// The constructor and Initialize find the camera through WMI and open it with Media Foundation,
    /// both Windows only. The camera is therefore made without its constructor, handed a grabbed
    /// frame in place of the capture, and its frame conversion is run as CaptureNextFrame runs it.
    /// </summary>
    [Fact]
    public void DataFromMat_SplitsTheSpatialRoiOfARowIntoThreeBandPlanes()
    {
        var camera = (RgbUsbCamera)RuntimeHelpers.GetUninitializedObject(typeof(RgbUsbCamera));
        using var frame = new Mat(2, 8, MatType.CV_8UC3);
        for (int y = 0; y < 2; y++)
            for (int x = 0; x < 8; x++)
                frame.Set(y, x, new Vec3b((byte)(10 + x), (byte)(100 + x), (byte)(200 + x + 10 * y)));
        Set(camera, "_dataFrame", frame);

        camera.SpatialROI = "2-6";
        Set(camera, "_dataWidth", 2 * camera.ImageWidth); // as PreCaptureFrames sets it
        var data = (DataBuffer)typeof(RgbUsbCamera)
            .GetMethod("DataFromMat", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(camera, [1])!;

        Assert.Equal(4, camera.ImageWidth);
        Assert.Equal(4 * 3 * 2, data.Data.Length);
        for (int i = 0; i < 4; i++)
        {
            // Planes of 16-bit samples: blue, green, red; columns 2..5 of row 1.
            Assert.Equal(10 + 2 + i, data.Data[2 * i]);
            Assert.Equal(100 + 2 + i, data.Data[8 + 2 * i]);
            Assert.Equal(200 + 2 + i + 10, data.Data[16 + 2 * i]);
            Assert.Equal(0, data.Data[2 * i + 1]);
        }

        // With the shutter closed the served frame is the dark one, built at the ROI's width; the
        // region still widens to the camera's.
        camera.CloseShutter();
        camera.SpatialROI = "0-8";
        Assert.Equal(8, camera.ImageWidth);
    }

    /// <summary>
    /// In line mode each frame is the middle row of the grabbed image, the row PreCaptureFrames
    /// picks (half the frame height).
    /// </summary>
    [Fact]
    public void CaptureNextFrame_InLineModeSendsTheMiddleRow()
    {
        var camera = (RgbUsbCamera)RuntimeHelpers.GetUninitializedObject(typeof(RgbUsbCamera));
        using var frame = new Mat(4, 3, MatType.CV_8UC3);
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 3; x++)
                frame.Set(y, x, new Vec3b((byte)(10 * y + x), (byte)(100 + 10 * y + x), (byte)(200 + 10 * y + x)));
        Set(camera, "_dataFrame", frame);
        camera.SpatialROI = "0-3";
        Set(camera, "<RateKeeper>k__BackingField", new RateKeeper(1000, false, false));
        Set(camera, "_captureType", CameraCaptureType.Line);
        // As PreCaptureFrames sets them for a line capture.
        Set(camera, "_dataWidth", 2 * camera.ImageWidth);
        Set(camera, "_startFrame", frame.Rows / 2);
        Set(camera, "_endIndex", 1);

        byte[]? data = null;
        var callback = new OnFrameCallback(line => data = line.PixelData.Data.ToArray(), 1, 0, 1, false, false);
        typeof(RgbUsbCamera).GetMethod("CaptureNextFrame", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(camera, [callback]);

        // Blue, green and red planes of row 2.
        Assert.Equal([20, 0, 21, 0, 22, 0, 120, 0, 121, 0, 122, 0, 220, 0, 221, 0, 222, 0], data);
    }

    private static void Set(RgbUsbCamera camera, string field, object value) =>
        typeof(RgbUsbCamera).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(camera, value);
}
