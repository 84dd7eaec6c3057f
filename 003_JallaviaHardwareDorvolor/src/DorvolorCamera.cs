using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.Dorvolor;

/// <summary>
/// Camera device for Dorvolor cameras and playback, through the Dorvolor LUMO SDK.
/// </summary>
public class DorvolorCamera : Camera, ICameraDevice
{
    // SDK error codes.
    private const int SiAcquisitionTimeout = -700;
    private const int SiAcquisitionAborted = -701;
    private const int SiAcquisitionNotInProgress = -706;

    /// <summary>
    /// Slice of each pump iteration that blocks inside SI_Wait. Keeps the SDK busy for the whole
    /// iteration while returning periodically so the wall-clock timeout checks keep working.
    /// </summary>
    private const int WaitSliceMs = 200;

    /// <summary>
    /// Max wall-clock time <see cref="CaptureFrame"/> waits for a queued frame before it declares
    /// the camera dead.
    /// </summary>
    private const int FrameTimeoutMs = 5000;

    /// <summary>Give up hard acquisition recovery (close/reopen) after this many in a row.</summary>
    private const int MaxRestartsWithoutFrame = 3;

    /// <summary>Wall-clock timeout waiting for acquisition to stop. Avoids an unbounded spin.</summary>
    private const int StopTimeoutMs = 2000;

    /// <summary>Grace period after Acquisition.Start before polling via SI_Wait is attempted.</summary>
    private const int DefaultWaitStartSettleMs = 100;

    /// <summary>
    /// Polling cadence while waiting for acquisition to start / begin producing frames.
    /// </summary>
    private const int GatePollMs = 5;

    /// <summary>Number of SDK/device opening attempts before giving up.</summary>
    private const int DefaultOpenTries = 5;

    /// <summary>Delay between opening attempts. (Has not elapsed after the last failed attempt.)</summary>
    private const int DefaultOpenRetryDelayMs = 2000;

    /// <summary>
    /// Max number of captured frames waiting in the queue. Frame drops are preferred to
    /// unbounded memory usage.
    /// </summary>
    private const int FrameQueueCapacity = 256;

    /// <summary>Readout time in microseconds.</summary>
    private const double ReadoutTimeUs = 200d;

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private static readonly TimeSpan InitializeTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DisposeTimeout = TimeSpan.FromSeconds(30);

    // --- Pipeline state ----------------------------------------------------

    private static readonly Lock DisposeLock = new Lock();

    /// <summary>
    /// True while the SDK pump is running for this device. Set to false when capture stops.
    /// </summary>
    private volatile bool _pumping;

    /// <summary>
    /// An error the SDK pump hands over to <see cref="CaptureFrame"/>.
    /// </summary>
    private System.Exception? _captureError;

    /// <summary>Continuous frame numbering across acquisition restarts and rewinds.</summary>
    private readonly object _frameNumberLock = new object();

    /// <summary>Frame queue ready for <see cref="CaptureFrame"/> drainage.</summary>
    private readonly BlockingCollection<Frame> _frames = new(FrameQueueCapacity);

    private long _droppedFrames;
    private long _frameNumberBase;
    private long _lastFrameNumber;

    /// <summary>Number of bytes in each captured frame. Set in <see cref="StartAcquisition"/>.</summary>
    private volatile int _imageSizeBytes;

    /// <summary>Number of frames shorter than <see cref="_imageSizeBytes"/> — should never happen, tracked for diagnostics.</summary>
    private long _frameSizeMismatches;

    private SpecSensorLib? _lib;
    private nint _handle; // SensorObject* of the one open device
    private bool _useDataCallback;
    private bool _dataCallbackRegistered;
    private bool _acquisitionRunning; // our view: Acquisition.Start issued, not stopped since

    /// <summary>Consecutive hard acquisition restarts. Reset when a frame arrives.</summary>
    private int _restartsWithoutFrame;

    private nint _waitBufferAddress; // allocated via SI_CreateBuffer from the first frame size
    private int _waitBufferSize;     // size in bytes of the current buffer

    private long _waitFrameSize;
    private long _waitFrameNumber;

    /// <summary>
    /// <c>SI_Wait</c> is issued only once frames are being produced. Reset each time acquisition
    /// is started.
    /// </summary>
    private bool _waitGateOpen;

    /// <summary>
    /// Marks a sync of the acquisition ring buffer to be made before the next frame is taken,
    /// so that frames left over from before the capture started are dropped. Set in
    /// <see cref="PreCaptureFrames"/>.
    /// </summary>
    private bool _syncPending;

    /// <summary>
    /// Kept alive for the lifetime of the registration; <see cref="SpecSensorLib.SI_RegisterDataCallback"/>
    /// holds only a function pointer.
    /// </summary>
    private readonly SpecSensorLib.DataCallbackFunction _dataCallback;

    // --- Camera state (engine thread) --------------------------------------

    private DataBuffer? _buffer;
    private long _currentFrame;

    private bool _isInitialized;
    private volatile bool _isDisposed;

    private bool _shutterIsEnabled;
    private bool _temperature;
    private string? _scpFile;
    private string? _bpFile;

    /// <summary>The sensor's bad pixel map. Applied in <see cref="HandleFrame"/>.</summary>
    private BadPixelMap? _badPixelMap;

    // ------------------------------------------------------------------------

    /// <summary>Thread which is the only caller to <see cref="SpecSensorLib"/>.</summary>
    private static SpecSensorThread Sdk => SpecSensorThread.Instance;
        
    private readonly Stopwatch _sinceStart = new();
    private int _waitStartSettleMs = DefaultWaitStartSettleMs;
    private readonly Stopwatch _sinceLastFrame = new();

    public DorvolorCamera(IRuntime runtime) : base(runtime)
    {
        // Kept alive for the lifetime of the registration; the SDK holds only a function pointer.
        _dataCallback = OnDataCallback;
    }

    /// <summary>Whether frames are delivered via the native data callback (<c>DataCallback=true</c>).</summary>
    public bool UsesDataCallback => _useDataCallback;
        

    /// <summary>
    /// Device type as specified in the settings, for example "Lumo-100".
    /// Only returns something for valid init values.
    /// </summary>
    public string? DeviceType { get; private set; }

    /// <summary>Readout time in microseconds.</summary>
    public override string ReadoutTime => ReadoutTimeUs.ToString();
    public override float IntegrationTime
    {
        get
        {
            CheckIfInitialized();
            // Camera.ExposureTime is the integration time in milliseconds.
            return Sdk.Invoke(() => (float)(_lib!.SI_GetFloat(_handle, "Camera.ExposureTime") * 1000));
        }
        // The setter passes the current frame rate, so changing the exposure also re-clamps both
        // values to the device limits.
        set => AdjustCaptureParameters(value, FrameRate);
    }

    public override float FrameRate
    {
        get
        {
            CheckIfInitialized();
            return Sdk.Invoke(() => (float)_lib!.SI_GetFloat(_handle, "Camera.FrameRate"));
        }
        // Reading IntegrationTime calls the SDK and requires initialization, so this setter throws
        // before initialization too.
        set => AdjustCaptureParameters(IntegrationTime, value);
    }

    protected void AdjustCaptureParameters(float integrationTimeUs, float frameRate)
    {
        CheckIfInitialized();
        Sdk.Invoke(() => WithAcquisitionStopped(() =>
        {
            var lib = _lib!;
            if (frameRate > 0)
            {
                // Clamp the frame rate to the supported range.
                double minFr = lib.SI_GetFloatMin(_handle, "Camera.FrameRate");
                double maxFr = lib.SI_GetFloatMax(_handle, "Camera.FrameRate");
                double fr = Math.Clamp(frameRate, minFr, maxFr);

                double minExp = lib.SI_GetFloatMin(_handle, "Camera.ExposureTime");

                // Max exposure adjusts to suit new frame rate
                double exposureSizeFr = 1000.0 / fr;     // ms -- Amount of time available for exposure at the requested frame rate 
                // Example: at 100 fps a frame lasts 10 ms, and subtracting the 0.2 ms readout
                // leaves 9.8 ms of exposure. This is never allowed below the device minimum.
                double fpsMaxIntegrTime = Math.Max(minExp, exposureSizeFr - ReadoutTimeUs / 1000);     // ms

                // The frame rate is bounded by the exposure, so lower the exposure first,
                // then set the frame rate.
                if (lib.SI_GetFloat(_handle, "Camera.ExposureTime") > fpsMaxIntegrTime)
                {
                    lib.SI_SetFloat(_handle, "Camera.ExposureTime", fpsMaxIntegrTime);
                }

                lib.SI_SetFloat(_handle, "Camera.FrameRate", fr);

                // The exposure the upper bound allows at this frame rate (never below the lower bound).
                double maxExp = Math.Max(minExp, Math.Min(lib.SI_GetFloatMax(_handle, "Camera.ExposureTime"), fpsMaxIntegrTime));
                // Zero or a negative value keeps the current exposure but still clamps it into the
                // range this frame rate allows.
                double desired = integrationTimeUs > 0 ? integrationTimeUs / 1000.0 : lib.SI_GetFloat(_handle, "Camera.ExposureTime");
                lib.SI_SetFloat(_handle, "Camera.ExposureTime", Math.Clamp(desired, minExp, maxExp));
            }
            else if (integrationTimeUs > 0)
            {
                // Setting just the exposure time, leaving frame rate to take care of itself.
                double ms = integrationTimeUs / 1000.0;
                double min = lib.SI_GetFloatMin(_handle, "Camera.ExposureTime");
                double max = lib.SI_GetFloatMax(_handle, "Camera.ExposureTime");
                // Guard against an inverted reported range.
                double maxExp = Math.Max(min, max);
                lib.SI_SetFloat(_handle, "Camera.ExposureTime", Math.Clamp(ms, min, maxExp));
            }
        }));
    }

    public override int ImageWidth
    {
        get
        {
            CheckIfInitialized();
            return Sdk.Invoke(() => (int)_lib!.SI_GetInt(_handle, "Camera.Image.Width"));
        }
    }
    public override int ImageHeight
    {
        get
        {
            CheckIfInitialized();
            return Sdk.Invoke(() => (int)_lib!.SI_GetInt(_handle, "Camera.Image.Height"));
        }
    }

    /// <summary>Semicolon separated wavelengths <see cref="GetEnumeration"/>.</summary>
    public override string Wavelengths => GetCustomWavelengthOrFromCamera(Sdk.Invoke(() => GetEnumeration("Camera.WavelengthTable")));

    public override float MaxSignal
    {
        get
        {
            CheckIfInitialized();
            return Sdk.Invoke<float>(MaxDataNumber);
        }
    }

    public override int BinningSpectral
    {
        get => Sdk.Invoke(() => _lib!.SI_GetEnumIndex(_handle, "Camera.Binning.Spectral"));
        set => Sdk.Invoke(() => WithAcquisitionStopped(() => _lib!.SI_SetEnumIndex(_handle, "Camera.Binning.Spectral", value)));
    }
    public override int BinningSpatial
    {
        get => Sdk.Invoke(() => _lib!.SI_GetEnumIndex(_handle, "Camera.Binning.Spatial"));
        set => Sdk.Invoke(() => WithAcquisitionStopped(() => _lib!.SI_SetEnumIndex(_handle, "Camera.Binning.Spatial", value)));
    }

    /// <summary>Semicolon separated possible spatial and spectral binnings, joined by "x".</summary>
    public string Binnings
    {
        get
        {
            CheckIfInitialized();
            return Sdk.Invoke(() => GetEnumeration("Camera.Binning.Spatial") + "x" + GetEnumeration("Camera.Binning.Spectral"));
        }
    }

    /// <summary>The currently configured playback file (null outside playback).</summary>
    public string? PlaybackFile
    {
        get
        {
            CheckIfInitialized();
            return Sdk.Invoke(() => _lib!.SI_GetString(_handle, "Grabber.PlaybackFile"));
        }
    }

    /// <summary>Enumerates all attached Dorvolor cameras by device name.</summary>
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
    {
        return Sdk.Invoke(ListDevices, InitializeTimeout)!;
    }

    private static CameraTypeItem[] ListDevices()
    {
        var lib = SpecSensorLib.Instance();
        var devices = new List<CameraTypeItem>();

        long count = lib.SI_GetInt(SpecSensorLib.SiSystem, "DeviceCount");
        for (int index = 0; index < count; index++)
            devices.Add(new CameraTypeItem(lib.SI_GetEnumStringByIndex(SpecSensorLib.SiSystem, "DeviceName", index)));

        return devices.ToArray();
    }

    private string GetEnumeration(string type)
    {
        var sb = new StringBuilder();
        long count = _lib!.SI_GetEnumCount(_handle, type);
        for (int i = 0; i < count; i++)
        {
            if (i > 0) sb.Append(';');
            sb.Append(_lib.SI_GetEnumStringByIndex(_handle, type, i));
        }
        return sb.ToString();
    }

    /// <summary>Temperature measured by the camera (in degrees Celsius); 0 when reporting is disabled.</summary>
    public override float Temperature
    {
        get
        {
            if (!_temperature) return 0;
            CheckIfInitialized();
            try
            {
                return Sdk.Invoke(() => (float)_lib!.SI_GetFloat(_handle, "Camera.Temperature"));
            }
            catch (Exception ex)
            {
                Logger.Trace($"Could not read camera temperature: {ex.Message}");
                return 0;
            }
        }
    }

    public override DataSize DataSize => DataSize.Int16;

    // The sensor delivers each frame as band rows of pixels (as BadPixelMap reads it): the layout
    // that frames copy as BSQ.
    public override Interleave Interleave => Interleave.BSQ;

    public override string GetName { get { return "Dorvolor LUMO SDK"; } }

    public override string GetCameraType { get { return DeviceType; } }

    /// <summary>Whether the shutter is currently opened (always <c>true</c> when not enabled).</summary>
    public override bool Shutter
    {
        get
        {
            if (!_shutterIsEnabled) return true;
            CheckIfInitialized();
            return Sdk.Invoke(() => _lib!.SI_GetBool(_handle, "Camera.Shutter.IsOpen"));
        }
    }

    public override void OpenShutter()
    {
        if (!_shutterIsEnabled) return;
        CheckIfInitialized();
        Sdk.Invoke(() => _lib!.SI_Command(_handle, "Camera.OpenShutter"));
    }

    public override void CloseShutter()
    {
        if (!_shutterIsEnabled) return;
        CheckIfInitialized();
        Sdk.Invoke(() => _lib!.SI_Command(_handle, "Camera.CloseShutter"));
    }

    public override long FrameNumber
    {
        get
        {
            return Sdk.Invoke(() =>
            {
                long sdkFrameNumber = _lib!.SI_GetInt(_handle, "Acquisition.FrameCounter");
                lock (_frameNumberLock)
                {
                    // Max with the last delivered number keeps this getter from reporting a value
                    // below one already handed out, for example right after an SDK counter restart
                    // and before the next frame rebases it.
                    return Math.Max(_lastFrameNumber, _frameNumberBase + sdkFrameNumber);
                }
            });
        }
        set
        {
            Sdk.Invoke(() =>
            {
                _lib!.SI_Command(_handle, "Acquisition.FrameCounter.Reset");
                lock (_frameNumberLock)
                {
                    _frameNumberBase = 0;
                    _lastFrameNumber = 0;
                }
            });
        }
    }

    private void CheckIfInitialized()
    {
        if (!_isInitialized)
            throw new CodedException(CodedMessage.DorvolorError, "Camera must first be initialized");
    }

    public override void Initialize(CommandArgs? arguments)
    {
        string requestedDevice = arguments!.GetValue("CameraType", "");
        _scpFile = arguments.GetValue("ScpFilePath", "");
        _bpFile = arguments.GetValue("BpFilePath", "");
        string playbackFile = arguments.GetValue("PlaybackFile", "");
        _shutterIsEnabled = arguments.GetValueBool("ShutterEnabled", true);
        _temperature = arguments.GetValueBool("Temperature", false);
        int openTries = GetInt(arguments, "OpenTries", DefaultOpenTries);
        int openRetryDelayMs = GetInt(arguments, "OpenRetryDelayMs", DefaultOpenRetryDelayMs);
        _waitStartSettleMs = GetInt(arguments, "WaitStartSettleMs", DefaultWaitStartSettleMs);
        IBreezeProgress? progress = arguments.ProgressManager;

        _useDataCallback = arguments.GetValueBool("DataCallback", false);

        // Capture is driven by the engine feed loop in both modes.
        CameraPushesFrames = false;

        Sdk.Invoke(() =>
        {
            _lib = SpecSensorLib.Instance();

            var supported = ListDevices();
            int device = Array.FindIndex(supported,
                d => !string.IsNullOrEmpty(requestedDevice) && d.Id.Equals(requestedDevice));

            if (device == -1)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Could not find requested device.");
                sb.AppendLine("Specify using CameraType=<Camera Type>.");
                sb.AppendLine("Note: All spaces in the name must be removed!");
                sb.AppendLine("Available choices are:");
                foreach (var item in supported) sb.AppendLine(" - " + item);

                throw new CodedException(CodedMessage.CameraErrorCode, sb.ToString());
            }
                
            // Opening can fail or take a while; it is retried and can be aborted through the progress.
            _handle = TryOpen(progress, device, _scpFile, playbackFile, openTries, openRetryDelayMs);

            if (_useDataCallback)
            {
                // The delegate field, not a new lambda, is passed, so the SDK's function pointer
                // stays valid while the registration lasts.
                _lib.SI_RegisterDataCallback(_handle, _dataCallback, IntPtr.Zero);
                _dataCallbackRegistered = true;
            }

            Warnings = SpecSensorHelper.CheckForVersionWarning(_lib.CurrentVersion, _lib.InstalledVersions);

        }, InitializeTimeout);


        DeviceType = requestedDevice;
        _isInitialized = true;
        _isDisposed = false;

        // Load bad pixel map, if specified.
        if (_bpFile != "")
        {
            _badPixelMap = new BadPixelMap(new Breeze.Api.Util.Raw.RawFile(_bpFile).ReadFrames().First());
        }
    }

    private static int GetInt(CommandArgs arguments, string key, int defaultValue)
    {
        return int.TryParse(arguments.GetValue(key, ""), out int value) ? value : defaultValue;
    }

    private nint TryOpen(IBreezeProgress? progress, int device, string scpFile, string playbackFile, int tries, int retryDelayMs)
    {
        // At least one attempt is always made, even when OpenTries is set to zero or a negative
        // value.
        tries = Math.Max(1, tries);

        for (int attempt = 1; ; attempt++)
        {
            nint handle = IntPtr.Zero;
            try
            {
                ThrowIfAborted(progress);

                handle = _lib!.SI_Open(device);

                if (!string.IsNullOrEmpty(playbackFile))
                    _lib.SI_SetString(handle, "Grabber.PlaybackFile", playbackFile);

                _lib.SI_SetString(handle, "Camera.CalibrationPack", scpFile);

                var clock = Stopwatch.StartNew();
                _lib.SI_Command(handle, "Initialize");
                Logger.Info($"Dorvolor camera initialized on attempt {attempt}/{tries} ({clock.ElapsedMilliseconds} ms)");
                return handle;
            }
            catch (Exception ex) when (attempt < tries)
            {
                Logger.Warn($"Opening Dorvolor camera failed (attempt {attempt}/{tries}): {ex.Message}. " +
                            $"Retrying in {retryDelayMs} ms");
                // A partly opened handle is closed before the retry so it does not hold the device
                // open against the next SI_Open.
                CloseQuietly(handle);
                SleepUnlessAborted(progress, retryDelayMs);
            }
            catch
            {
                CloseQuietly(handle);
                throw;
            }
        }
    }

    private void CloseQuietly(nint handle)
    {
        if (handle == IntPtr.Zero) return;
        try { _lib!.SI_Close(handle); }
        catch (Exception ex) { Logger.Debug($"SI_Close after failed open: {ex.Message}"); }
    }

    private static void ThrowIfAborted(IBreezeProgress? progress)
    {
        if (progress != null && progress.IsAborted())
            throw new CodedException(CodedMessage.CameraErrorCode, "Camera initialization aborted by user");
    }

    private static void SleepUnlessAborted(IBreezeProgress? progress, int milliseconds)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < milliseconds)
        {
            ThrowIfAborted(progress);
            // Sleeps in chunks of at most 100 ms, and at least 1 ms, so an abort is noticed
            // quickly without busy-spinning.
            Thread.Sleep(Math.Min(DefaultWaitStartSettleMs, Math.Max(1, milliseconds - (int)sw.ElapsedMilliseconds)));
        }
    }

    /// <summary>
    /// Whether the SDK itself is acquiring, according to <c>Acquisition.Acquiring</c>; our own
    /// view when that cannot be read.
    /// </summary>
    private bool IsSdkAcquiring()
    {
        try { return _lib!.SI_GetBool(_handle, "Acquisition.Acquiring"); }
        catch (Exception exc)
        {
            Logger.Debug($"Could not read Acquisition.Acquiring: {exc.Message}");
            return _acquisitionRunning;
        }
    }

    /// <summary>
    /// Starts acquisition and allocates (or re-allocates) the frame buffer. Called in preCapture
    /// and when the pipeline needs acquisition again during capture.
    /// </summary>
    private void StartAcquisition()
    {
        int size = (int)_lib!.SI_GetInt(_handle, "Camera.Image.SizeBytes");
        _imageSizeBytes = size;

        if (!_useDataCallback)
        {
            // The wait buffer holds one full frame; reallocate it when the frame size changes.
            if (_waitBufferAddress == IntPtr.Zero || _waitBufferSize != size)
            {
                if (IsSdkAcquiring()) StopAcquisition();
                AllocateWaitBuffer(size);
            }
        }

        // Frames queued at the old size are discarded so the consumer never sees a frame whose
        // length differs from _imageSizeBytes.
        ClearFrames();

        // Start only when the SDK is not already acquiring.
        if (!IsSdkAcquiring())
        {
            _lib.SI_Command(_handle, "Acquisition.Start");
            // The gate closes only on a real start. When the SDK was already acquiring, the gate
            // and the settle stopwatch stay as they were.
            _waitGateOpen = false; // SI_Wait off until frames flow
            _sinceStart.Restart();
        }
        // Set even when the SDK was already acquiring, so this flag tracks the start request and
        // not the SDK state.
        _acquisitionRunning = true;
    }

    /// <summary>
    /// Stops acquisition and waits, bounded, until it is really stopped.
    /// The SDK thread only.
    /// </summary>
    private void StopAcquisition()
    {
        // The flag is cleared before any SDK call, so even on the timeout path below the pump
        // treats acquisition as stopped and will try to start it again.
        _acquisitionRunning = false;
        if (!IsSdkAcquiring())
            return;

        _lib!.SI_Command(_handle, "Acquisition.Stop");
        var sw = Stopwatch.StartNew();
        while (IsSdkAcquiring())
        {
            if (sw.ElapsedMilliseconds > StopTimeoutMs)
            {
                Logger.Warn($"Acquisition still running {StopTimeoutMs} ms after Acquisition.Stop");
                return;
            }
            Thread.Sleep(GatePollMs);
        }
    }

    /// <summary>
    /// Runs <paramref name="change"/> (an SDK setting change) with acquisition stopped, and
    /// restarts acquisition afterwards if it was running. A restart failure is logged rather
    /// than thrown. SDK thread only.
    /// </summary>
    private void WithAcquisitionStopped(Action change)
    {
        // The SDK is also checked, because acquisition can run without our flag, for example after
        // an interruption cleared the flag while the SDK kept going.
        bool wasRunning = _acquisitionRunning || IsSdkAcquiring();
        if (wasRunning)
            StopAcquisition();
        try
        {
            change();
        }
        finally
        {
            // Restarting in finally brings acquisition back even when the setting change throws.
            // The change's own exception still propagates.
            if (wasRunning)
            {
                try { StartAcquisition(); }
                catch (Exception ex) { Logger.Error($"Failed to restart acquisition after changing a setting: {ex.Message}"); }
            }
        }
    }

    private void AllocateWaitBuffer(int size)
    {
        DisposeWaitBuffer();
        _waitBufferAddress = _lib!.SI_CreateBuffer(_handle, size);
        _waitBufferSize = size;
    }

    private void DisposeWaitBuffer()
    {
        if (_waitBufferAddress == IntPtr.Zero) return;
        try { _lib!.SI_DisposeBuffer(_handle, _waitBufferAddress); }
        catch (Exception ex) { Logger.Debug($"SI_DisposeBuffer: {ex.Message}"); }
        _waitBufferAddress = IntPtr.Zero;
        _waitBufferSize = 0;
    }

    /// <summary>
    /// Syncs the acquisition ring buffer. Failures are only logged.
    /// </summary>
    private void TrySyncRingBuffer()
    {
        try { _lib!.SI_Command(_handle, "Acquisition.RingBuffer.Sync"); }
        catch (Exception exc) { Logger.Debug($"RingBuffer.Sync info: {exc.Message}"); }
    }

    // --- Background capture path (Wait mode) --------------------------------

    /// <summary>
    /// One pump iteration: ensure acquisition is running, then block until a frame arrives
    /// (<see cref="WaitSliceMs"/>) or report a recoverable error.
    /// SDK thread: all SpecSensorLib calls happen here.
    /// </summary>
    private TimeSpan PumpOnce()
    {
        if (!_acquisitionRunning)
        {
            try { StartAcquisition(); }
            catch (Exception ex) { FailCapture(ex); return TimeSpan.Zero; }
        }

        if (_useDataCallback)
        {
            if (_syncPending)
            {
                TrySyncRingBuffer();
                _syncPending = false;
            }

            if (!IsSdkAcquiring())
                OnAcquisitionInterrupted(SiAcquisitionNotInProgress);

            // Frames arrive through the callback; check again after a wait slice.
            return TimeSpan.FromMilliseconds(WaitSliceMs);
        }

        // --- Wait mode: frames are pulled through the wait buffer -----------
        if (!_waitGateOpen)
        {
            if (!IsReadyForWait())
                return TimeSpan.FromMilliseconds(GatePollMs);

            _waitGateOpen = true;
            Logger.Debug($"Acquisition running with frames after {_sinceStart.ElapsedMilliseconds} ms; " +
                         "SI_Wait enabled");
        }

        if (_syncPending)
        {
            TrySyncRingBuffer();
            _syncPending = false;
        }

        _waitFrameSize = _waitBufferSize;
        // The frame size is an in/out argument: the buffer capacity goes in and the delivered size
        // comes out. It is reset above before each call for that reason.
        int rc = _lib!.SI_WaitRaw(_handle, _waitBufferAddress, ref _waitFrameSize, ref _waitFrameNumber, WaitSliceMs);
        // A timeout is the normal result when no frame arrives within WaitSliceMs. It returns Zero
        // so the pump calls again at once.
        if (rc == SiAcquisitionTimeout)
        {
            // No frame within the slice; try again on the next iteration.
        }
        else if (rc == SiAcquisitionNotInProgress || rc == SiAcquisitionAborted)
        {
            OnAcquisitionInterrupted(rc);
        }
        else if (rc == 0)
        {
            _restartsWithoutFrame = 0;
            // Any delivered frame clears the restart streak, so only restarts in a row count
            // toward MaxRestartsWithoutFrame.
            QueueFrame(_waitBufferAddress, _waitFrameSize, _waitFrameNumber, PrecisionTime.UtcTicks);
        }
        else
        {
            Logger.Warn($"SI_Wait frame capture warning: {rc} {SpecSensorLib.ErrorString(rc)}");

            // Flush the ring buffer, then fail the capture with the error.
            TrySyncRingBuffer();

            try { _lib.ThrowIfError(rc); } catch (Exception ex) { FailCapture(ex); }
        }

        return TimeSpan.Zero;
    }

    /// <summary>Returns whether acquisition is running, frames are coming, and SI_Wait may be used.</summary>
    private bool IsReadyForWait()
    {
        long elapsed = _sinceStart.IsRunning ? _sinceStart.ElapsedMilliseconds : long.MaxValue;

        if (!IsSdkAcquiring())
        {
            // Still not acquiring long after the start: recover.
            if (elapsed > 2000)
                OnAcquisitionInterrupted(SiAcquisitionNotInProgress);
            return false;
        }

        if (elapsed < _waitStartSettleMs)
            return false;

        try
        {
            // Gate: the frame counter must have advanced.
            return _lib!.SI_GetInt(_handle, "Acquisition.FrameCounter", false) > 0;
        }
        catch (Exception ex)
        {
            Logger.Debug($"Could not read Acquisition.FrameCounter: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// Handles SI_Wait's acquisition errors: recovers running acquisition, gives up past the
    /// limit with a clear diagnostic. SDK thread only.
    /// </summary>
    private void OnAcquisitionInterrupted(int rc)
    {
        _acquisitionRunning = false;
        // The count is raised before the check, so recovery is tried MaxRestartsWithoutFrame times
        // (3) and the fourth interruption in a row becomes terminal. When recovery is allowed,
        // clearing _acquisitionRunning makes the next PumpOnce call StartAcquisition.
        if (++_restartsWithoutFrame > MaxRestartsWithoutFrame)
        {
            try { _lib!.ThrowIfError(rc); }
            catch (Exception ex) { FailCapture(ex); }
            return;
        }

        Logger.Warn($"Acquisition interrupted ({rc}: {SpecSensorLib.ErrorString(rc)}); restarting " +
                    $"({_restartsWithoutFrame}/{MaxRestartsWithoutFrame})");
    }

    /// <summary>Terminal capture error: stop the pump and let <see cref="CaptureFrame"/> throw it.</summary>
    private void FailCapture(Exception ex)
    {
        _pumping = false;
        Sdk!.ClearPump();
        Interlocked.Exchange(ref _captureError, ex);
    }

    /// <summary>Converts an SDK <c>Acquisition.FrameCounter</c> value to a restart-surviving frame number.</summary>
    private long ToContinuousFrameNumber(long sdkFrameNumber)
    {
        lock (_frameNumberLock)
        {
            long frameNumber = _frameNumberBase + sdkFrameNumber;
            // Equal counts also count as a rewind, so a repeated SDK number never yields a
            // duplicate frame number.
            if (frameNumber <= _lastFrameNumber)
            {
                // The SDK counter went backwards (acquisition restart or counter reset), so the
                // base is moved to keep numbering strictly increasing. Example: last = 500 and the
                // SDK restarts at 1, so base becomes 500 and frame = 501.
                _frameNumberBase = _lastFrameNumber + 1 - sdkFrameNumber;
                frameNumber = _lastFrameNumber + 1;
            }
            _lastFrameNumber = frameNumber;
            return frameNumber;
        }
    }

    /// <summary>
    /// Copies the frame data from unmanaged memory to a pooled managed array and queues it.
    /// A queued frame always has exactly the configured image size: a shorter frame is
    /// zero-filled and a longer one truncated, and each such frame is counted.
    /// </summary>
    private void QueueFrame(nint source, long frameSize, long sdkFrameNumber, long timestamp)
    {
        long frameNumber = ToContinuousFrameNumber(sdkFrameNumber);
        int length = _imageSizeBytes;

        // The copy length is clamped to [0, configured size]. A negative SDK size copies nothing,
        // and an oversized frame can never overrun the rented array.
        int copy = (int)Math.Clamp(frameSize, 0, length);
        if (copy != length)
        {
            long mismatches = Interlocked.Increment(ref _frameSizeMismatches);
            if (mismatches <= 10 || mismatches % 1000 == 0)
                Logger.Warn($"SDK frame {sdkFrameNumber} has {frameSize} bytes, expected {length}; " +
                            $"delivering {length} bytes ({mismatches} such frames so far)");
        }

        // Rent may return a larger array than asked for, so Frame.Length, not Data.Length, marks
        // the valid bytes.
        byte[] data = ArrayPool<byte>.Shared.Rent(length);
        Marshal.Copy(source, data, 0, copy);
        // Only the tail past the copied bytes is zeroed. Pooled arrays can hold data from earlier
        // frames.
        if (copy < length) Array.Clear(data, copy, length - copy);

        // A full queue drops the newest frame rather than blocking: this runs on the SDK thread or
        // the native callback thread, and blocking there would stall acquisition. The rented array
        // goes back to the pool at once, since nothing else holds it.
        if (!_frames.TryAdd(new Frame(data, length, frameNumber, timestamp)))
        {
            ArrayPool<byte>.Shared.Return(data);
            long dropped = Interlocked.Increment(ref _droppedFrames);
            if (dropped % 100 == 1)
                Logger.Warn($"Dorvolor frame queue full; {dropped} frames dropped so far");
        }
    }

    /// <summary>Native data callback, on an SDK-internal thread. Kept to minimal work.</summary>
    private int OnDataCallback(nint bufferAddress, long frameSize, long frameNumber, nint context)
    {
        // Frames that arrive while no capture is running are ignored, so nothing is queued outside
        // PreCapture/PostCapture.
        if (!_pumping) return 0;

        try
        {
            _restartsWithoutFrame = 0;
            QueueFrame(bufferAddress, frameSize, frameNumber, PrecisionTime.UtcTicks);
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "Error in Dorvolor data callback");
        }

        return 0;
    }

    // --- Engine-facing capture methods --------------------------------------

    private void ClearFrames()
    {
        while (_frames.TryTake(out Frame stale))
            ArrayPool<byte>.Shared.Return(stale.Data);
    }

    /// <summary>Starts acquisition and the SDK-thread pump, then resets the wait-feed stall timer.</summary>
    public override void PreCaptureFrames()
    {
        Interlocked.Exchange(ref _captureError, null);

        Sdk.Invoke(() =>
        {
            _restartsWithoutFrame = 0;
            StartAcquisition();
            ClearFrames();
            // The sync runs on the first pump iteration, which drops frames buffered in the SDK
            // ring before capture began.
            _syncPending = true;
            _pumping = true;
            // The pump is installed last, after the queue is cleared and the flags are set, so its
            // first iteration sees a consistent state.
            Sdk.SetPump(PumpOnce);
        });

        // Restarted here so the FrameTimeoutMs stall check counts from the start of capture and
        // not from an earlier session.
        _sinceLastFrame.Restart();
    }

    /// <summary>
    /// Takes the next queued frame into the frame buffer and forwards it. Throws an error raised
    /// by the SDK pump, or when no frame arrived within <see cref="FrameTimeoutMs"/>.
    /// </summary>
    public override void CaptureFrame()
    {
        if (_isDisposed) return;

        // Terminal error captured by the SDK device pump (device disconnected /
        // stopped acquiring) -> no recovery possible here, so hand it to the engine.
        Exception? captureError = Interlocked.Exchange(ref _captureError, null);
        if (captureError != null)
            ExceptionDispatchInfo.Capture(captureError).Throw();

        // Waits at most one WaitSliceMs and returns without a frame, so the feed loop can check
        // for stop and dispose in between.
        if (!_frames.TryTake(out Frame frame, WaitSliceMs))
        {
            // No frame yet. If none has arrived within FrameTimeoutMs, report it rather
            // than wait forever.
            if (!ShouldStopCapture && !_isDisposed && _sinceLastFrame.ElapsedMilliseconds > FrameTimeoutMs)
            {
                _sinceLastFrame.Restart();
                string message = $"No frame from camera within {FrameTimeoutMs} ms";
                Logger.Warn(message);
                throw new CodedException(CodedMessage.DorvolorError, message);
            }
            
            return;
        }

        try
        {
            // The frame buffer is reused while the frame size stays the same. A new one is made
            // only after a size change.
            if (_buffer == null || _buffer.DataSize != frame.Length)
            {
                byte[] data = new byte[frame.Length];
                _buffer = new DataBuffer(ref data);
            }

            Buffer.BlockCopy(frame.Data, 0, _buffer.Data, 0, frame.Length);

            // Consecutive frame numbers (not the SDK's raw counter). 
            _currentFrame = frame.FrameNumber;
        }
        finally
        {
            // The pooled array goes back here even if the copy throws. After that, only _buffer
            // holds this frame's data.
            ArrayPool<byte>.Shared.Return(frame.Data);
        }
        
        _sinceLastFrame.Restart();

        HandleFrame(OnFrameCallback, frame.Timestamp);
    }

    private void HandleFrame(OnFrameCallback? localOnFrameCallback, long timeStamp)
    {
        if (localOnFrameCallback == null)
            return;

        int queueSize = 0;
        if (MaxLag > 0)
        {
            queueSize = _frames.Count;
            // With MaxLag set, an over-full queue is emptied so processing catches up with live
            // frames. The reported queueSize is the size before clearing.
            if (queueSize > MaxLag)
            {
                Logger.Trace($"Clearing frame queue, size {queueSize} -> 0 (Max: {MaxLag})");
                ClearFrames();
            }
        }
        
        // Corrects for bad pixels. Does nothing if the bad pixel map is null.
        _badPixelMap?.Apply(ref _buffer);

        // -------------------
        // Forward Images
        // -------------------
        localOnFrameCallback.OnFrame(_buffer!, timeStamp, _currentFrame, queueSize, 0f);
    }

    /// <summary>Stops acquisition/pumping and discards queued frames.</summary>
    public override void PostCaptureFrames()
    {
        Sdk.Invoke(() =>
        {
            _pumping = false;
            Sdk!.ClearPump();
        });

        ClearFrames();
        Interlocked.Exchange(ref _captureError, null);
    }

    /// <summary>Adds each Dorvolor calibration file name to the output metadata dictionary.</summary>
    /// <param name="dictionary">Metadata dictionary being filled.</param>
    public override void AddSpecificProperties(MetaDictionary dictionary)
    {
        dictionary.Add("CalibrationFile", _scpFile);
        dictionary.Add("BadPixelsFile", _bpFile);
    }

    protected override void Dispose(bool disposing)
    {
        // Idempotent (double-checked) dispose under DisposeLock.
        if (!_isDisposed)
        {
            using (DisposeLock.EnterScope())
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        // Stop the pipeline before teardown.
                        try { StopCapture(); }
                        catch (Exception exc) { Logger.Warn($"Stopping capture during dispose failed: {exc.Message}"); }
                    }

                    // Set only after StopCapture, so the stop runs while the device still counts
                    // as live. It is set before the SDK close so CaptureFrame returns early during
                    // teardown.
                    _isDisposed = true;

                    if (disposing)
                    {
                        _isInitialized = false;

                        // The close is bounded by DisposeTimeout so a hung SDK call cannot block
                        // dispose forever. A failure or timeout is only logged.
                        try { Sdk.Invoke(CloseOnSdkThread, DisposeTimeout); }
                        catch (Exception exc) { Logger.Warn($"Closing Dorvolor camera failed: {exc.Message}"); }

                        ClearFrames();
                        _buffer = null;
                    }
                }
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>SDK thread: full teardown (stop acquisition, unregister, dispose buffers, close).</summary>
    private void CloseOnSdkThread()
    {
        _pumping = false;
        // The pump is cleared first, so no PumpOnce runs against a handle that is being closed.
        Sdk!.ClearPump();

        if (_lib != null && _handle != IntPtr.Zero)
        {
            try { StopAcquisition(); }
            catch (Exception ex) { Logger.Debug($"Acquisition.Stop during dispose: {ex.Message}"); }

            if (_dataCallbackRegistered)
            {
                try { _lib.SI_UnregisterDataCallback(_handle); }
                catch (Exception ex) { Logger.Debug($"SI_UnregisterDataCallback during dispose: {ex.Message}"); }
                _dataCallbackRegistered = false;
            }

            // The wait buffer is released before SI_Close, while the handle it belongs to is still
            // valid.
            DisposeWaitBuffer();

            try { _lib.SI_Close(_handle); }
            catch { }
            _handle = IntPtr.Zero;
        }

        // Release the SDK's shared instance.
        SpecSensorLib.ClearInstance();
        _lib = null;
        // These are cleared even without a handle, so a later Initialize allocates a new wait
        // buffer.
        _waitBufferAddress = IntPtr.Zero;
        _waitBufferSize = 0;
    }
        
    private string WavelengthsFromSdkInternal() => GetEnumeration("Camera.WavelengthTable");

    /// <summary>
    /// The SDK integer is converted implicitly to float, which can lose precision above 2^24.
    /// </summary>
    private float MaxDataNumber() => _lib!.SI_GetInt(_handle, "Camera.MaxDataNumber");
        
    /// <summary>
    /// One queued frame.
    /// </summary>
    /// <param name="Data">Pooled managed array owned by the queue until consumed.</param>
    /// <param name="Length">number of valid bytes in <see cref="Data"/>.</param>
    /// <param name="FrameNumber">continuous frame number</param>
    /// <param name="Timestamp">capture time in UTC ticks</param>
    private readonly record struct Frame(byte[] Data, int Length, long FrameNumber, long Timestamp);
}
