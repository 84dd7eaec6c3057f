/*
 * Drives a camera through the Sapera LT acquisition API and turns each grabbed buffer into
 * per-line frames for OnFrameCallback. Initialize opens the acquisition device and reads its scan
 * type. PreCaptureFrames allocates two buffers and a transfer, then starts continuous grabbing.
 * Each end-of-frame transfer event signals an AutoResetEvent that CaptureFrame waits on before it
 * reads the newest buffer. PostCaptureFrames stops and releases the transfer and buffers, and
 * Dispose releases every SDK object. Bayer frames are demosaiced with OpenCV into three band
 * planes, while other formats are copied row by row.
 */
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;

using DALSA.SaperaLT.SapClassBasic;

using NLog;

using OpenCvSharp;

using System.Runtime.InteropServices;

namespace Jallavia.Hardware.Teledyne;

public class TeledyneCamera : Camera, ICameraDevice
{
    /// <summary>
    /// Shared by all instances and by the static SDK event handlers; assigned in the static
    /// constructor.
    /// </summary>
    private static readonly Logger Logger;

    // Camera control objects.
    private SapBuffer _buffers;
    private SapTransfer _xfer;
    /// <summary>
    /// Reused for every callback, so a receiver gets the same array each time and its contents are
    /// overwritten by the next line. It holds one line of _lineBytes, or three band planes for
    /// Bayer.
    /// </summary>
    private DataBuffer _frameBuffer;
    private SapAcqDevice _acqDevice;
    private SapFeature _feature;

    /// <summary>
    /// Set by Xfer_XferNotify and consumed by CaptureFrame. Because it is auto-reset, several
    /// frames finishing before a wait leave only one pending signal.
    /// </summary>
    private readonly AutoResetEvent _frameWaiter = new AutoResetEvent(false);

    /// <summary>
    /// Cached from the buffer in PreCaptureFrames. _bufferPitch is the byte step between rows and
    /// is used instead of _lineBytes when walking rows.
    /// </summary>
    private int _lineBytes;
    private int _frameHeight;
    private int _bufferPitch;
    private int _imageWidth;

    /// <summary>
    /// Stays Area unless SetCaptureType reads a LineScan device.
    /// </summary>
    private CameraCaptureType _captureType = CameraCaptureType.Area;
    private bool _isBayer = false;
    private bool _is12Bit = false;
    private string _cameraType;

    public TeledyneCamera(IRuntime runtime) : base(runtime)
    {
    }

    /// <summary>
    /// Runs once for the type, so the SDK error and server handlers are attached once and shared by
    /// all cameras.
    /// </summary>
    static TeledyneCamera()
    {
        Logger = LogManager.GetCurrentClassLogger();

        SapManagerBase.DisplayStatusMode = SapManagerBase.StatusMode.Debug;
        SapManagerBase.Error += SapManager_Error;
        SapManagerBase.ServerNotify += SapManager_ServerNotify;
        // Limits server notifications to new, connected and disconnected events, which
        // SapManager_ServerNotify only logs.
        SapManager.ServerEventType = SapManager.EventType.ServerNew
                                     | SapManager.EventType.ServerDisconnected
                                     | SapManager.EventType.ServerConnected;
    }

    private static void SapManager_ServerNotify(object sender, SapServerNotifyEventArgs args)
    {
        var serverName = SapManagerBase.GetServerName(args.ServerIndex);
        Logger.Debug("Camera {ServerName}: {EventType}", serverName, args.EventType);
    }

    private static void SapManager_Error(object sender, SapErrorEventArgs args)
    {
        Logger.Error("{Code}: {Message}", args.Code, args.Message);
    }

    /// <summary>
    /// If line camera, the width of a single line.
    /// If area camera, the width of the area.
    /// </summary>
    public override int ImageWidth
    {
        get
        {
            // An unreadable feature yields 0 rather than an exception; ImageLines and ImageHeight
            // follow the same rule.
            if (!_acqDevice.GetFeatureValue("Width", out int width))
                return 0;
            return width;
        }
    }

    /// <summary>
    /// If line camera, the sensor height (should be the number of physical lines).
    /// If area camera, the height of the full sensor - not the moving average area.
    /// </summary>
    public override int ImageLines
    {
        get
        {
            if (!_acqDevice.GetFeatureValue("SensorHeight", out int height))
                return 0;
            return height;
        }
    }

    /// <summary>
    /// If line camera, the number of vertical pixels used.
    /// If area camera, the height of the moving average area.
    /// A Bayer camera's frames hold three bands, blue, green and red, of one image row (CaptureFrame).
    /// </summary>
    public override int ImageHeight
    {
        get
        {
            // The Bayer check comes first, so Bayer cameras report 3 whatever the sensor height
            // is. This matches the three band planes that CaptureFrame sends per callback.
            if (_acqDevice.GetFeatureValue("PixelFormat", out string pixelFormat) && pixelFormat.StartsWith("Bayer", StringComparison.OrdinalIgnoreCase))
                return 3;
            if (!_acqDevice.GetFeatureValue("Height", out int height))
                return 0;
            return height;
        }
    }


    public override string Wavelengths
    {
        get
        {
            // The three values follow the blue, green, red band order used by ReadBgrRowToBands.
            if (ImageHeight == 3)
                return "450;530;600"; // RGB camera

            return "";
        }
    }

    public override CameraCaptureType Type => _captureType;

    public override void Initialize(CommandArgs arguments)
    {
        // The CameraType argument is used as the Sapera location; the call is named to throw when
        // the argument is absent.
        string cameraType = arguments.GetValueOrThrowException("CameraType");
        var location = new SapLocation(cameraType);

        _acqDevice = new SapAcqDevice(location, false);
        _acqDevice.AcqDeviceNotify += AcqAcqDeviceCallback;

        if (!_acqDevice.Create())
            throw new CodedException(CodedMessage.TeledyneError, "Failed to create device");

        // Kept for the camera's lifetime as a reusable lookup target for GetFeatureInfo in
        // SetCaptureType and SetFeatureValue.
        _feature = new SapFeature(location);
        if (!_feature.Create())
            throw new CodedException(CodedMessage.TeledyneError, "Failed to create feature lookup object");

        // A false result only logs and keeps the Area default, but an unrecognised scan type text
        // throws from SetCaptureType.
        if (!SetCaptureType())
        {
            Logger.Warn("Failed to set capture type");
        }

        _cameraType = cameraType;
    }

    /// <summary>
    /// Reads DeviceScanType as an integer, then loads its enum metadata into _feature to turn that
    /// integer into text. Returns false at the first step that fails.
    /// </summary>
    private bool SetCaptureType()
    {
        bool available = _acqDevice.IsFeatureAvailable("DeviceScanType");
        if (!available)
            return false;

        bool val = _acqDevice.GetFeatureValue("DeviceScanType", out int value);
        if (!val)
            return false;

        val = _acqDevice.GetFeatureInfo("DeviceScanType", _feature);
        if (!val)
            return false;

        val = _feature.GetEnumTextFromValue(value, out string textValue);
        if (!val)
            return false;

        switch (textValue)
        {
            case "LineScan":
                _captureType = CameraCaptureType.Line;
                break;
            case "AreaScan":
                _captureType = CameraCaptureType.Area;
                break;
            default:
                throw new CodedException(CodedMessage.TeledyneError, "Unknown capture type");
        }

        return true;
    }

    /// <summary>
    /// Probes each server with a temporary device that is destroyed after its description is built.
    /// When the test flag is set, it returns one dummy entry without touching the SDK.
    /// </summary>
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
    {
        if (arguments.GetValueBool("UseServerCameraForTest", false))
            return [new CameraTypeItem("DummyTeledyneCamera", "Dummy Teledyne Camera")];

        int serverCount = SapManagerBase.GetServerCount();
        int cameraCount = 0;

        List<CameraTypeItem> result = new();
        for (int i = 0; i < serverCount; i++)
        {
            if (SapManagerBase.GetResourceCount(i, SapManager.ResourceType.AcqDevice) == 0)
                continue;

            var serverName = SapManagerBase.GetServerName(i);
            var acqDevice = new SapAcqDevice(new SapLocation(serverName), true);
            // Servers whose device cannot be created or exposes no features are skipped.
            if (!acqDevice.Create() || acqDevice.FeatureCount <= 0)
            {
                if (!acqDevice.Destroy())
                    Logger.Error("Failed to destroy acquisition device object");

                continue;
            }

            string serialNumber;
            bool serialNumberRes = acqDevice.GetFeatureValue("DeviceSerialNumber", out serialNumber);

            string modelName;
            bool modelOk = acqDevice.GetFeatureValue("DeviceModelName", out modelName);

            string userId;
            bool hasUserId = acqDevice.GetFeatureValue("DeviceUserID", out userId);

            string description = "";

            // With user ID "Left", model "M1" and serial "123", the result is "Left (M1) S/N:
            // 123". When the user ID equals the serial, it is "M1 S/N: 123". If neither the user
            // ID nor the model is readable, the text starts with a space.
            if (hasUserId && userId != serialNumber)
            {
                description = userId;
                if (modelOk)
                    description += " (" + modelName + ")";
            }
            else if (modelOk)
            {
                description = modelName;
            }

            if (serialNumberRes)
            {
                description += " S/N: " + serialNumber;
            }
            else
            {
                Logger.Warn("Serial number not available for camera " + description);
                // Falls back to the count of cameras listed so far, so the first such camera gets
                // "S/N: 0".
                description += " S/N: " + cameraCount;
            }

            result.Add(new CameraTypeItem(serverName, description));
            cameraCount++;

            if (!acqDevice.Destroy())
                Logger.Error("Failed to destroy acquisition device object");
        }

        return result.ToArray();
    }

    public override void OpenShutter()
    {
    }

    public override void PreCaptureFrames()
    {
        // Resetting the event drops a signal left over from an earlier capture, so the first
        // CaptureFrame waits for a fresh frame.
        FrameNumber = 0;
        _frameWaiter.Reset();

        // If PixelFormat cannot be read, the flags keep their values from the previous capture.
        // "BayerRG12" sets both flags.
        if (_acqDevice.GetFeatureValue("PixelFormat", out string pixelFormat))
        {
            _isBayer = pixelFormat.StartsWith("Bayer", StringComparison.OrdinalIgnoreCase);
            _is12Bit = pixelFormat.EndsWith("12", StringComparison.OrdinalIgnoreCase) 
                       || pixelFormat.EndsWith("12Packed", StringComparison.OrdinalIgnoreCase);
        }

        // Create image data buffer.
        _buffers = new SapBufferWithTrash(2, _acqDevice);
        // The buffers are created before the transfer that fills them.
        _xfer = new SapAcqDeviceToBuf(_acqDevice, _buffers);

        if (!_buffers.Create())
            throw new CodedException(CodedMessage.TeledyneError, "Failed to create buffers");

        // Create transfer object.
        if (!_xfer.Create())
            throw new CodedException(CodedMessage.TeledyneError, "Failed to create transfer");

        // For a width of 2048 at 2 bytes per pixel, _lineBytes is 4096, and a Bayer frame buffer
        // needs 3 × 4096 = 12288 bytes.
        _lineBytes = _buffers.Width * _buffers.BytesPerPixel;
        _frameHeight = _buffers.Height;
        _bufferPitch = _buffers.Pitch;
        _imageWidth = _buffers.Width;

        int total_lines = _isBayer ? 3 : 1;

        // Reallocates only when the required size changes, so the array survives across captures.
        if (_frameBuffer?.Data == null || _frameBuffer.Data.Length != (_lineBytes * total_lines))
            _frameBuffer = new DataBuffer(_lineBytes * total_lines);

        // Removing the handler before adding it keeps a single subscription. EndOfFrame makes the
        // event fire once per complete buffer.
        _xfer.XferNotify -= Xfer_XferNotify;
        _xfer.Pairs[0].EventType = SapXferPair.XferEventType.EndOfFrame;
        _xfer.XferNotify += Xfer_XferNotify;

        // Start continuous grabbing.
        _xfer.Grab();
    }

    public override void CaptureFrame()
    {
        // Returns before waiting, so a pending frame signal is not consumed.
        if (OnFrameCallback == null)
        {
            return;
        }

        if (!_frameWaiter.WaitOne(2000))
        {
            Logger.Warn("Frame capture timed out (camera might be disconnected or un-triggered)");
            return;
        }

        // Picks the buffer just before the current index and wraps around. With two buffers, index
        // 0 gives 1 and index 1 gives 0.
        int index = _buffers.Index == 0 ? (_buffers.Count - 1) : (_buffers.Index - 1);

        if (_buffers.GetAddress(index, out nint pAddress))
        {
            // Read once, so every line of this buffer carries the same timestamp and temperature.
            long timestamp = PrecisionTime.UtcTicks;
            float temperature = Temperature;

            if (_isBayer)
            {
                // Wraps the SDK buffer memory directly; 12-bit formats use 16-bit samples.
                using var rawMat = Mat.FromPixelData(_frameHeight, _imageWidth, _is12Bit ? MatType.CV_16UC1 : MatType.CV_8UC1, pAddress);
                using var matRGB = new Mat();

                // Converts the Bayer pattern into a standard BGR image.
                Cv2.CvtColor(rawMat, matRGB, ColorConversionCodes.BayerBG2BGR);
                var step = matRGB.Step();

                // In snapshot mode every row becomes its own callback until the receiver returns
                // false. Otherwise only row 0 is sent, giving one line per grabbed buffer.
                if (IsSnapShot)
                {
                    for (int linenum = 0; linenum < _frameHeight; linenum++)
                    {
                        ReadBgrRowToBands(matRGB, linenum, step);
                        if (!OnFrameCallback.OnFrame(_frameBuffer, timestamp, FrameNumber++, 0, temperature))
                            return;
                    }
                }
                else
                {
                    ReadBgrRowToBands(matRGB, 0, step);
                    OnFrameCallback.OnFrame(_frameBuffer, timestamp, FrameNumber++, 0, temperature);
                }
            }
            else
            {
                for (int linenum = 0; linenum < _frameHeight; linenum++)
                {
                    // Row n starts at n × _bufferPitch, and only _lineBytes of it are copied, so
                    // row padding is skipped.
                    Marshal.Copy(nint.Add(pAddress, linenum * _bufferPitch), _frameBuffer.Data, 0, _lineBytes);
                    // A false return from the receiver stops delivering the remaining rows of this
                    // buffer.
                    if (!OnFrameCallback.OnFrame(_frameBuffer, timestamp, FrameNumber++, 0, temperature))
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Splits one row of the demosaiced BGR image into three band planes of _lineBytes each, in the
    /// order blue, green, red.
    /// </summary>
    private unsafe void ReadBgrRowToBands(Mat bgr, int row, long step)
    {
        // Derives sample size from the cached geometry, e.g. 4096 / 2048 = 2 bytes. Source sample
        // (x, band) sits at (x × 3 + band) × bytesPerSample, and its destination is plane band ×
        // _lineBytes. For a width of 4 at 1 byte, dst[6] (green of pixel 2) takes src[7].
        var bytesPerSample = _lineBytes / _imageWidth;
        var src = (byte*)bgr.Data + row * step;
        fixed (byte* dst = _frameBuffer.Data)
        {
            for (int x = 0; x < _imageWidth; x++)
                for (int band = 0; band < 3; band++)
                    for (int b = 0; b < bytesPerSample; b++)
                        dst[band * _lineBytes + x * bytesPerSample + b] = src[(x * 3 + band) * bytesPerSample + b];
        }
    }

    public void SetTestImage()
    {
        // The result of the feature write is not checked.
        _acqDevice.SetFeatureValue("TestImageSelector", "GreyDiagonalRampMoving");
    }

    private void Xfer_XferNotify(object sender, SapXferNotifyEventArgs args)
    {
        // Runs on the SDK's notification thread and only signals; all buffer reading happens in
        // CaptureFrame.
        _frameWaiter.Set();
    }


    public override void PostCaptureFrames()
    {
        if (_xfer != null)
        {
            // Detaching first stops further signals. Freeze then stops grabbing, and Wait allows
            // up to 1000 ms for an in-flight transfer before the transfer is destroyed ahead of
            // the buffers it fills.
            _xfer.XferNotify -= Xfer_XferNotify;
            _xfer.Freeze();
            _xfer.Wait(1000);
            _xfer.Destroy();
            _xfer.Dispose();
            _xfer = null;
        }

        if (_buffers != null)
        {
            _buffers.Destroy();
            _buffers.Dispose();
            _buffers = null;
        }
    }

    public override void CloseShutter()
    {
    }


    /// <summary>
    /// Returns the max number for the maximum integer can be expressed with the actual bit depth - e.g ImageDataSize.
    /// </summary>
    public override float MaxSignal => new Func<float>(() =>
    {
        // Evaluated on every read through DataSize, so 12-bit pixels (PixelSize 12, which falls
        // under ≤ 16) give 65535. An unreadable PixelSize throws.
        return DataSize switch
        {
            DataSize.b8 => 0xFF,
            DataSize.b16 => 0xFFFF,
            _ => throw new ArgumentException("Invalid pixel size")
        };
    })();

    public override float Temperature
    {
        get
        {
            // A failed read returns 0, which looks the same as a real reading of 0.
            if (!_acqDevice.GetFeatureValue("DeviceTemperature", out double temperature))
                return 0f;
            return (float)temperature;
        }
    }

    public override DataSize DataSize
    {
        get
        {
            if (!_acqDevice.GetFeatureValue("PixelSize", out double pixelSize))
                throw new ArgumentException("PixelSize feature not found");

            // PixelSize 10 maps to b16, and anything above 16 throws.
            return pixelSize switch
            {
                <= 8 => DataSize.b8,
                <= 16 => DataSize.b16,
                _ => throw new ArgumentException("Invalid pixel size")
            };
        }
    }

    /// <summary>
    /// Matches the band-plane layout that ReadBgrRowToBands writes.
    /// </summary>
    public override Interleave Interleave => Interleave.Band;

    public override string GetName => "Teledyne Camera";

    public override string GetCameraType => _cameraType;

    /// <summary>
    /// The camera has no shutter, so OpenShutter and CloseShutter do nothing.
    /// </summary>
    public override bool Shutter => false;

    public override float IntegrationTime
    {
        get
        {
            if (!_acqDevice.GetFeatureValue("ExposureTime", out double exposure))
                return 0f;
            return (float)exposure;
        }
        set
        {
            // Sent unclamped and the result ignored, unlike FrameRate, which clamps through
            // SetFeatureValue.
            _acqDevice.SetFeatureValue("ExposureTime", (double)value);
        }
    }

    public override float FrameRate
    {
        get
        {
            // Snapshot mode uses the frame-rate feature; line-by-line capture uses the line-rate
            // feature.
            string rateName = IsSnapShot ? "AcquisitionFrameRate" : "AcquisitionLineRate";
            if (!_acqDevice.GetFeatureValue(rateName, out double frameRate))
                return 0f;
            return (float)frameRate;
        }
        set
        {
            string rateName = IsSnapShot ? "AcquisitionFrameRate" : "AcquisitionLineRate";
            // The read-back value returned by SetFeatureValue is discarded.
            SetFeatureValue(rateName, value);
        }
    }

    private static void AcqAcqDeviceCallback(object sender, SapAcqDeviceNotifyEventArgs args)
    {
        var sapAcqDevice = sender as SapAcqDevice;
        // Feature and event names are looked up by the indices in the notification.
        Logger.Debug("AcqDeviceNotify event \"{EventIndex}\", Feature = \"{Feature}\"",
            sapAcqDevice?.EventNames[args.EventIndex], sapAcqDevice?.FeatureNames[args.FeatureIndex]);
    }

    /// <summary>
    /// Clamps the request to the device's limits and returns the value read back after writing. If
    /// the feature is unavailable, its info cannot be loaded, or the write fails, it returns the
    /// requested value. With limits 1 to 100000, a request of 200000 writes 100000.
    /// </summary>
    private double SetFeatureValue(string node, double value)
    {
        if (!_acqDevice.IsFeatureAvailable(node))
        {
            Logger.Debug("Feature {Name} is not available", node);
            return value;
        }

        if (!_acqDevice.GetFeatureInfo(node, _feature))
        {
            Logger.Debug("Failed to get feature info: " + node);
            return value;
        }

        _feature.GetValueMin(out double valueMin);
        _feature.GetValueMax(out double valueMax);

        if (_acqDevice.SetFeatureValue(node, Math.Clamp(value, valueMin, valueMax)) &&
            _acqDevice.GetFeatureValue(node, out double trueValue))
        {
            return trueValue;
        }

        return value;
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the transfer, buffers, feature lookup and device in that order. The null checks
        // let repeated calls, or a call after PostCaptureFrames, skip objects that are already
        // gone.
        if (_xfer != null)
        {
            _xfer.Destroy();
            _xfer.Dispose();
            _xfer = null;
        }

        if (_buffers != null)
        {
            _buffers.Destroy();
            _buffers.Dispose();
            _buffers = null;
        }

        if (_feature != null)
        {
            _feature.Destroy();
            _feature.Dispose();
            _feature = null;
        }

        if (_acqDevice != null)
        {
            _acqDevice.Destroy();
            _acqDevice.Dispose();
            _acqDevice = null;
        }

        Logger.Debug("Teledyne camera objects destroyed");
        base.Dispose(disposing);
    }
}
