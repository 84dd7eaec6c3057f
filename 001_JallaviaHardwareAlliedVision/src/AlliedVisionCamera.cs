/*
 * Drives an Allied Vision GigE camera through the Vimba .NET API behind the shared Camera
 * interface. Initialize starts Vimba and opens the camera whose id is the last space-separated
 * word of the CameraType argument. It then applies binning and trigger settings, sets continuous
 * acquisition and hooks the frame-received event. PreCaptureFrames announces and queues one frame
 * over a reused buffer and starts acquisition. CaptureFrame then waits for the event handler's
 * signal, passes complete frames on and re-queues the frame. PostCaptureFrames tears capture down,
 * and the feature-backed properties need Initialize to have run first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.AlliedVision;

public abstract class AlliedVisionCamera : Camera
{
    /// <summary>
    /// Holds the whole CameraType argument, in the "GigE Camera - &lt;id&gt;" form that
    /// GetAvailableDevices builds; GetCameraType returns it unchanged.
    /// </summary>
    private string DeviceType { get; set; } = "";
    protected string CameraDisplayName { get; set; } = "Allied Vision GigE Camera";
    private bool _isDisposed;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private AVT.VmbAPINET.Camera? _vimbaCamera;
    private AVT.VmbAPINET.Vimba? _sys;
    private AVT.VmbAPINET.Frame? _frame;
    /// <summary>
    /// OnFrameReceived sets this event and CaptureFrame waits on it. It stays set until reset, so a
    /// frame that lands before WaitOne is still seen.
    /// </summary>
    private readonly ManualResetEvent _frameWaiter = new(false);
    /// <summary>
    /// Allocated on the first PreCaptureFrames and kept afterwards; _frame wraps its Data, so each
    /// delivered frame reuses this same memory.
    /// </summary>
    private DataBuffer? _frameBuffer;
    protected VimbaWrapperCamera? ConnectedCamera { get; private set; }

    protected abstract void SetRgbBands();

    protected AlliedVisionCamera(IRuntime runtime) : base(runtime)
    {
    }

    public override float IntegrationTime
    {
        // Reads and writes the device feature directly; before Initialize, _vimbaCamera is null
        // and this throws.
        get => (float)_vimbaCamera!.Features["ExposureTime"].FloatValue;
        set => _vimbaCamera!.Features["ExposureTime"].FloatValue = value;
    }

    public override string SerialNo
    {
        get
        {
            // Returns an empty string instead of failing when the device lacks this feature.
            if (!_vimbaCamera!.Features.ContainsName("DeviceSerialNumber")) return "";
            return _vimbaCamera!.Features["DeviceSerialNumber"].StringValue;
        }
    }

    public override float FrameRate
    {
        get => (float)_vimbaCamera!.Features["AcquisitionFrameRate"].FloatValue;
        set => _vimbaCamera!.Features["AcquisitionFrameRate"].FloatValue = value;
    }

    public override int ImageWidth => (int)_vimbaCamera!.Features["Width"].IntValue;
    public override int ImageHeight => (int)_vimbaCamera!.Features["Height"].IntValue;

    public override int BinningSpatial
    {
        get => (int)_vimbaCamera!.Features["BinningHorizontal"].IntValue;
        set => _vimbaCamera!.Features["BinningHorizontal"].IntValue = value;
    }

    public override int BinningSpectral
    {
        get => (int)_vimbaCamera!.Features["BinningVertical"].IntValue;
        set => _vimbaCamera!.Features["BinningVertical"].IntValue = value;
    }

    /// <summary>
    /// 16383 is 2^14 − 1, the largest value of the 14-bit unsigned DataSize below.
    /// </summary>
    public override float MaxSignal => 16383;
    public override float Temperature => (float)_vimbaCamera!.Features["DeviceTemperature"].FloatValue;
    public override DataSize DataSize => DataSize.UNSIGNED_INTEGER_14;
    public override Interleave Interleave => Interleave.BSQ;
    public override string GetCameraType => DeviceType;
    public override bool Shutter => false;

    /// <summary>
    /// Uses its own Vimba instance, which is shut down in finally even if enumeration throws.
    /// </summary>
    public static string[] GetAvailableDevices(CommandArgs f)
    {
        var sys = new AVT.VmbAPINET.Vimba();
        var devices = new List<string>();
        try
        {
            sys.Startup();
            AVT.VmbAPINET.CameraCollection cameras = sys.Cameras;
            Logger.Info("Cameras found: " + cameras.Count);
            // Initialize splits these strings on spaces and takes the last part, so "GigE Camera -
            // X" yields id "X".
            devices.AddRange(cameras.Cast<AVT.VmbAPINET.Camera>().Select(camera => "GigE Camera - " + camera.Id));
        }
        finally
        {
            sys.Shutdown();
        }

        return devices.ToArray();
    }

    public override void CaptureFrame()
    {
        // With no callback it returns at once without waiting, and the queued frame stays queued.
        if (OnFrameCallback == null) return;
        // Blocks with no timeout until a frame arrives; the reset prepares the event for the next
        // frame.
        _frameWaiter.WaitOne();
        _frameWaiter.Reset();
        // An incomplete frame is re-queued and skipped, so this single-buffer loop keeps
        // receiving frames after it.
        if (_frame!.ReceiveStatus != AVT.VmbAPINET.VmbFrameStatusType.VmbFrameStatusComplete)
        {
            _vimbaCamera!.QueueFrame(_frame);
            return;
        }

        // The frame is re-queued only after OnFrame returns, so the camera does not refill the
        // shared buffer while the callback reads it.
        OnFrameCallback.OnFrame(_frameBuffer!, PrecisionTime.UtcTicks, FrameNumber, 0, 0f);
        _vimbaCamera!.QueueFrame(_frame);
    }

    public override void OpenShutter()
    {
    }

    public override void CloseShutter()
    {
    }

    public override void Initialize(CommandArgs arguments)
    {
        // Throws if the argument is missing.
        DeviceType = arguments.GetValueOrThrowException("CameraType");
        string[] splitDev = DeviceType.Split(" ");
        string id = splitDev[^1];
        arguments.ProgressManager.InfoText = "Connecting to " + CameraDisplayName;
        _sys = new AVT.VmbAPINET.Vimba();
        Logger.Info($"Vimba .NET API Version {_sys.Version.major}.{_sys.Version.minor}.{_sys.Version.patch}");
        _sys.Startup();
        // Startup must come before opening; full access mode allows the feature writes that
        // follow.
        _vimbaCamera = _sys.OpenCameraByID(id, AVT.VmbAPINET.VmbAccessModeType.VmbAccessModeFull);
        ConnectedCamera = new VimbaWrapperCamera(_vimbaCamera);
        // Both binning values default to 1 when the arguments are absent.
        BinningSpatial = arguments.GetValueInt("BinningSpatial", 1);
        BinningSpectral = arguments.GetValueInt("BinningSpectral", 1);
        TriggerSelector = arguments.GetValueOrThrowException("TriggerSelector");
        TriggerActivation = arguments.GetValueOrThrowException("TriggerActivation");
        TriggerDelay = arguments.GetValueFloat("TriggerDelay", 0.0f);
        TriggerSource = arguments.GetValueOrThrowException("TriggerSource");
        TriggerMode = arguments.GetValueBool("TriggerMode", false);

        Configure();
        SetRgbBands();
        // Any Ethernet warnings are joined with ";" into a single string.
        Warnings = string.Join(";", EthernetCameraUtils.GetEthernetWarnings
            (_vimbaCamera.InterfaceID, EthernetCameraUtils.Driver.VimbaX));
    }

    public bool TriggerMode
    {
        // Maps the bool to the device's "On"/"Off" enum values.
        get => _vimbaCamera!.Features["TriggerMode"].EnumValue == "On";
        set => _vimbaCamera!.Features["TriggerMode"].EnumValue = value ? "On" : "Off";
    }

    public float TriggerDelay
    {
        get => (float)_vimbaCamera!.Features["TriggerDelay"].FloatValue;
        set => _vimbaCamera!.Features["TriggerDelay"].FloatValue = value;
    }

    public string TriggerActivation
    {
        get => _vimbaCamera!.Features["TriggerActivation"].EnumValue;
        set => _vimbaCamera!.Features["TriggerActivation"].EnumValue = value;
    }

    public string TriggerSource
    {
        get => _vimbaCamera!.Features["TriggerSource"].EnumValue;
        set => _vimbaCamera!.Features["TriggerSource"].EnumValue = value;
    }

    public string TriggerSelector
    {
        get => _vimbaCamera!.Features["TriggerSelector"].EnumValue;
        set => _vimbaCamera!.Features["TriggerSelector"].EnumValue = value;
    }


    /// <summary>
    /// Any exception from the packet-size command or the wait is swallowed, so setup continues with
    /// the current packet size.
    /// </summary>
    private void Configure()
    {
        // try to set the packet size to the recommended value, might not work though.
        try
        {
            _vimbaCamera!.Features["GVSPAdjustPacketSize"].RunCommand();
            ThreadUtil.AwaitAndReturn(
                _vimbaCamera!.Features["GVSPAdjustPacketSize"].IsCommandDone, new Time.MilliSeconds(15),
                Time.Forever);
        }
        catch
        {
        }

        // Continuous mode keeps refilling the frame each time it is re-queued.
        _vimbaCamera!.Features["AcquisitionMode"].EnumValue = "Continuous";
        _vimbaCamera.OnFrameReceived += OnFrameReceived;
    }

    /// <summary>
    /// Counts every received frame, incomplete ones included, so FrameNumber can run ahead of the
    /// number of frames delivered.
    /// </summary>
    private void OnFrameReceived(AVT.VmbAPINET.Frame frame)
    {
        FrameNumber += 1;
        _frameWaiter.Set();
    }

    public override void PreCaptureFrames()
    {
        // Numbering restarts at 0 for each capture session.
        FrameNumber = 0;
        _frameBuffer ??= new DataBuffer((int)_vimbaCamera!.Features["PayloadSize"].IntValue);
        _frame ??= new AVT.VmbAPINET.Frame(_frameBuffer.Data);

        // Clears any signal left over from a previous session.
        _frameWaiter.Reset();
        // The frame must be announced and queued after StartCapture and before AcquisitionStart,
        // so the first image has somewhere to land.
        _vimbaCamera!.AnnounceFrame(_frame);
        _vimbaCamera!.StartCapture();
        _vimbaCamera!.QueueFrame(_frame);
        _vimbaCamera!.Features["AcquisitionStart"].RunCommand();
    }

    public override void PostCaptureFrames()
    {
        // Stops in the reverse order of setup; revoking the frames lets the next PreCaptureFrames
        // announce _frame again.
        _vimbaCamera!.Features["AcquisitionStop"].RunCommand();
        _vimbaCamera.EndCapture();
        _vimbaCamera.FlushQueue();
        _vimbaCamera.RevokeAllFrames();
    }

    /// <summary>
    /// _isDisposed ensures the camera is closed and Vimba is shut down at most once; base.Dispose
    /// is still called on every call.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            _isDisposed = true;
            if (disposing)
            {
                _vimbaCamera?.Close();
                _sys?.Shutdown();
                Logger.Debug($"AlliedVisionCamera disposed");
            }
        }

        base.Dispose(disposing);
    }
}

/// <summary>
/// Gives subclasses access, through ConnectedCamera, to reading and writing integer features on the
/// wrapped camera by name.
/// </summary>
public class VimbaWrapperCamera
{
    private AVT.VmbAPINET.Camera _camera;

    public VimbaWrapperCamera(AVT.VmbAPINET.Camera camera)
    {
        _camera = camera;
    }

    public long GetFeatureLongValue(string featureName) => _camera.Features[featureName].IntValue;

    public void SetFeatureLongValue(string featureName, long value) => _camera.Features[featureName].IntValue = value;
}
