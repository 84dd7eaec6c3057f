/*
 * Abstract base for camera devices: subclasses supply the hardware properties and the
 * PreCaptureFrames, CaptureFrame and PostCaptureFrames hooks, and the base runs a capture session
 * around them. Capture installs an OnFrameCallback that receives the frames, then either polls
 * while the camera pushes frames itself or calls CaptureFrame in a loop, and finally runs
 * PostCaptureFrames and clears the callback. Whether that callback exists is the shared state that
 * IsCapturing, the wait helpers and StopCapture read, so stopping sets a flag and then waits for
 * Capture's cleanup. The class also holds motor synchronisation, wavelength and reference-target
 * loading, live property publishing, and disposal, which stops any running capture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using NLog;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using Jallavia.BreezeDevice.Util;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Hardware.Device.Devices.Cameras
{
    public abstract class Camera : ICamera, IDisposable
    {
        /// <summary>
        /// Display names that GetName may return; IsXrayCamera compares GetName against two of
        /// them.
        /// </summary>
        public const string SimulatorCameraName = "Jallavia Simulator Camera";
        public const string DeeTeeCameraName = "Detection Technology";
        public const string DorvolorCameraName = "Dorvolor LUMO SDK";
        public const string ZalneTiaCameraName = "ZalneTia SDK";
        public const string ZalneTiaTelopsCameraName = "ZalneTia Telops";
        public const string ZalneTiaLineProfilerName = "ZalneTia Line Profiler";
        public const string InnoSpecCameraName = "INNO-SPEC RedEye (Legacy)";
        public const string RgbUsbCameraName = "Rgb USB Camera";
        public const string DorvolorJsonRpcCamera = "Generic Camera";
        public const string BaslerCameraName = "Basler Pylon SDK";
        public const string UnispectralCameraName = "Unispectral Camera";
        public const string InnoSpecPFCamera = "INNO-SPEC RedEye";
        public const string ZennoriaAlliedVisionCamera = "Zennoria Allied-based";
        public const string QtechCameraName = "Qtechnology Camera";
        public const string ZennoriaBaslerCamera = "Zennoria Basler-based";
        public const string IdsCamera = "IDS Camera";
        public const string SonyCamera = "Sony Camera";
        public const string TeledyneCameraName = "Teledyne Camera";
        public const string DummySonyCamera = "Dummy Sony Camera";
        public const string CubertCamera = "Cubert Camera";
        public const string HaipCamera = "HAIP Solutions";
        public const string ServerCamera = "Jallavia Data Server";

        protected IRuntime Runtime;
        /// <summary>
        /// Non-null only while Capture is running; its presence is what IsCapturing reports.
        /// </summary>
        protected OnFrameCallback? OnFrameCallback;

        protected Camera(IRuntime runtime)
        {
            Runtime = runtime;
            // A fresh GUID per instance, shown by ToString to tell instances of the same type
            // apart.
            Uid = Guid.NewGuid().ToString();
        }

        public static string IniFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.ini");
        public string MeasurementName { get; set; } = null!;
        public bool ShouldStopCapture { get; set; }
        /// <summary>
        /// Limit used by the wait helpers, and added to TimeOut when frames are being ignored.
        /// </summary>
        protected virtual Time DefaultTimeOut => new Time.Seconds(15);

        /// <summary>
        /// Cache of the parsed wavelength file; once filled it is not reread, even if
        /// WavelengthFile changes.
        /// </summary>
        private string? _customWavelength;
        public abstract float IntegrationTime { get; set; }
        public abstract float FrameRate { get; set; }
        public abstract int ImageWidth { get; }
        public abstract int ImageHeight { get; }
        public abstract string Wavelengths { get; }
        public abstract float MaxSignal { get; }
        public abstract float Temperature { get; }
        public abstract DataSize DataSize { get; }
        public abstract Interleave Interleave { get; }
        public abstract string GetName { get; }
        public abstract string GetCameraType { get; }
        public abstract bool Shutter { get; }
        public abstract void OpenShutter();
        public abstract void CloseShutter();

        public abstract void Initialize(CommandArgs arguments);
        public abstract void PreCaptureFrames();
        public abstract void CaptureFrame();
        public abstract void PostCaptureFrames();
        /// <summary>
        /// True from the moment Capture creates the callback until its finally block clears it.
        /// </summary>
        public bool IsCapturing() => OnFrameCallback is not null;
        public bool HasIgnoredFrames() => OnFrameCallback?.HasIgnoredFrames() == true;
        public virtual void StopIgnoringFrames() => OnFrameCallback?.StopIgnoringFrames();
        public string Uid { get; }
        public virtual int? DataIgnoreValue { get; set; }
        public bool CameraPushesFrames { get; set; }
        public bool FlipPixels { get; set; }
        public virtual float FieldOfView { get; set; }
        public int MaxLag { get; set; }
        public bool ShowLogger { get; set; }
        /// <summary>
        /// int.MaxValue as a float acts as no limit unless a subclass overrides it.
        /// </summary>
        public virtual float MaxFrameRate => int.MaxValue;
        public int FrameNumberOffset { get; set; }
        public virtual int ResampledSpatialSize => ImageWidth;
        private int _ignoredFramesCount;

        public int IgnoredFramesCount
        {
            // During a capture this reports the live callback's count; otherwise the value saved
            // when the last capture ended.
            get => OnFrameCallback?.IgnoreFrameCount ?? _ignoredFramesCount;
            set => _ignoredFramesCount = value;
        }

        public virtual int ImageLines => 1;

        /// <summary>
        /// Both ROI properties throw NotSupportedException on get and set unless a subclass
        /// overrides them.
        /// </summary>
        public virtual string SpectralROI
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public virtual string SpatialROI
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public virtual string AllWavelengths => Wavelengths;
        public virtual string? ImageOption { get; set; }
        public virtual ByteOrder ByteOrder { get; }
        public virtual string FormattedCameraType => GetCameraType;
        public int ShutterWaitMs { get; set; }
        public virtual int BinningSpectral { get; set; } = 1;
        public virtual int BinningSpatial { get; set; } = 1;
        public virtual bool Stable { get; } = false;

        public virtual bool Streaming { get; set; } = true;

        public virtual string RgbBands { get; set; } = "640;550;460";
        public virtual string ReadoutTime { get; } = "";
        public virtual string ReMatrix { get; } = "";
        public virtual int FramesToAverage { get; set; } = 1;
        public virtual ZalneTiaHeader BinaryHeader { get; set; } = null!;
        public virtual long FrameNumber { get; set; }
        public float Offset { get; set; }
        public string DeviceName => GetType().Name;
        public virtual string SerialNo { get; set; } = string.Empty;
        public virtual void ClearBuffers() { }

        /// <summary>
        /// NaN in Min, Max or Inc marks a limit the camera does not define.
        /// </summary>
        public record DataTypeSettings(bool Available = true, double Min = Double.NaN, double Max = Double.NaN, double Inc = Double.NaN);

        /// <summary>
        /// The base returns null, so a subclass that does not override this gives callers no
        /// settings object.
        /// </summary>
        public virtual DataTypeSettings GetDataTypeSettings(string propName) => null!;
        public virtual bool HasReference => true;
        public virtual void OnTakeWhiteReference() { }
        public virtual void OnWhiteReferenceTaken() { }
        public virtual CameraCaptureType Type => CameraCaptureType.Linescan;
        /// <summary>
        /// False by default, since Type defaults to Linescan.
        /// </summary>
        public bool IsSnapShot => Type.Equals(CameraCaptureType.Snapshot);
        public string Warnings { get; set; } = "";
        public int BaseLineOffset { get; set; }
        public virtual int? WhiteReferenceFrameCountOverride { get; } = null;
        public virtual int? DarkReferenceFrameCountOverride { get; } = null;

        /// <summary>
        /// Polls every 10 ms for up to 1 s for the callback to enter ignore mode; only if it does,
        /// waits up to DefaultTimeOut for HasIgnoredFrames and throws on timeout.
        /// </summary>
        public virtual void WaitUntilIgnoredFrames()
        {
            if (ThreadUtil.AwaitAndReturn(() => OnFrameCallback?.IgnoreFrames == true, new Time.MilliSeconds(10), new Time.Seconds(1)))
                ThreadUtil.AwaitOrThrow(HasIgnoredFrames, new Time.MilliSeconds(10), DefaultTimeOut,
                    $"Timeout waiting for camera to start capturing ({DefaultTimeOut.Compact()})");
        }

        /// <summary>
        /// Ends when no capture is running or when the callback is still ignoring frames, so a
        /// session that has not begun recording counts as stopped; throws after DefaultTimeOut.
        /// </summary>
        public virtual void WaitWhileCapturing(CancellationToken? token = null) => ThreadUtil.AwaitOrThrow(() => !IsCapturing() || OnFrameCallback?.IgnoreFrames == true, new Time.MilliSeconds(10),
            DefaultTimeOut,
            $"Timeout waiting for camera to stop capturing ({DefaultTimeOut.Compact()})", token);

        public virtual void AddSpecificProperties(MetaDictionary dictionary)
        {
        }
        
        /// <summary>
        /// Starts at 0 and grows by one at the end of each Capture, so each callback gets the id of
        /// its own session.
        /// </summary>
        public int SessionId { get; private set; }

        public string? ReferenceTargetFile
        {
            get => _referenceTargetFile;
            set
            {
                _referenceTargetFile = value;
                // A non-empty path loads the target for the current Wavelengths; null or empty
                // clears it. Wavelengths is read only here, so a later change is not applied until
                // the path is set again.
                ReflectanceTarget = _referenceTargetFile is { Length: > 0 } ? new WhiteReferenceIntensityList(_referenceTargetFile!).GetReferenceTarget(Wavelengths) : null;
            }
        }

        public RtReferenceTarget? ReflectanceTarget { get; set; }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the locale, because ';'
        /// separates the values.
        /// </summary>
        public string ReferenceTargetValues =>
            ReflectanceTarget != null ? string.Join(";", ReflectanceTarget.Values.Select(static f => f.ToString(CultureInfo.InvariantCulture))) : "";

        public string WavelengthFile { get; set; } = "";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Blocks the calling thread until the callback reports enough frames, ShouldStopCapture is
        /// set, or an exception ends the loop.
        /// </summary>
        public virtual void Capture(Action<PixelLineWithTimestamp> action, int frameCount,
            ManualResetEventSlim captureStarted, bool ignoreFrames = false,
            bool isReferenceCapture = false)
        {
            // Cleared first so a stop request left from an earlier session does not end this one
            // at once.
            ShouldStopCapture = false;
            // Signalled before PreCaptureFrames, so a waiting thread resumes while the hardware is
            // still being prepared.
            captureStarted.Set();
            // Goes to the backing field, since no callback exists yet.
            IgnoredFramesCount = 0;
            OnFrameCallback = new OnFrameCallback(action, frameCount, SessionId, CameraId, ignoreFrames, ShowLogger)
            {
                IsReferenceCapture = isReferenceCapture
            };
            try
            {
                PreCaptureFrames();
                // In push mode the camera delivers frames to the callback on its own, so this
                // thread only polls every 10 ms; in pull mode each CaptureFrame call fetches a
                // frame, and the stop flag is checked between calls.
                if (CameraPushesFrames)
                    while (OnFrameCallback.NotFinished)
                    {
                        // Returning still runs the finally block below.
                        if (ShouldStopCapture)
                            return;
                        Thread.Sleep(10);
                        // Checked on each poll so an error raised while frames are delivered ends
                        // this loop.
                        OnFrameCallback.ThrowIfException();
                    }
                else while (OnFrameCallback.NotFinished && !ShouldStopCapture)
                    CaptureFrame();
            }
            finally
            {
                try
                {
                    // Incremented before PostCaptureFrames, so the next session gets a new id even
                    // if that call throws.
                    SessionId++;
                    PostCaptureFrames();
                }
                catch (Exception ex)
                {
                    // Logged and not rethrown, so the callback is still cleared; an exception from
                    // the capture loop itself still propagates.
                    Logger.Warn("Exception in PostCaptureFrames: " + ex.Message);
                }
                finally
                {
                    // Saved so IgnoredFramesCount stays readable after the callback is gone.
                    IgnoredFramesCount = OnFrameCallback?.IgnoreFrameCount ?? 0;
                    // Clearing this ends IsCapturing and releases WaitWhileCapturing in
                    // StopCapture.
                    OnFrameCallback = null;
                }
            }
        }

        public virtual void StopCapture(CancellationToken? token = null)
        {
            // Only a request; the running Capture sees it on its next check, and this call blocks
            // until the session ends or the timeout throws.
            ShouldStopCapture = true;
            WaitWhileCapturing(token ?? CancellationToken.None);
        }

        public int CameraId { get; set; } 

        public virtual bool NormalizeMin => true;
        
        public virtual void PreCaptureWarmup(IBreezeProgress progress)
        {
        }

        public virtual string GetPostSnapShotCaptureFile() => "";

        /// <summary>
        /// Each non-empty line of the file is split on whitespace and the first token is taken if
        /// it is the only one, else the second. Lines "1 400.5" and "410" give "400.5;410", and a
        /// line with leading spaces such as "  420" splits as "", "420" and gives "420".
        /// </summary>
        protected string GetCustomWavelengthOrFromCamera(string wavelength)
        {
            if (WavelengthFile.Length > 0)
            {
                // A missing file leaves the cache null, so the camera value is returned and the
                // file is tried again next call.
                if (_customWavelength == null && File.Exists(WavelengthFile))
                {
                    string[] lines = File.ReadAllLines(WavelengthFile);
                    var sb = new System.Text.StringBuilder();
                    foreach (string l in lines)
                    {
                        if (l.Length != 0)
                        {
                            if (sb.Length > 0) sb.Append(';');
                            string[] wl = System.Text.RegularExpressions.Regex.Split(l, "\\s+");
                            sb.Append(wl.Length == 1 ? wl[0] : wl[1]);
                        }
                    }

                    _customWavelength = sb.ToString();
                }

                return _customWavelength ?? wavelength;
            }

            return wavelength;
        }

        /// <summary>
        /// Any camera named DeeTeeCameraName counts as X-ray; the simulator counts only with a
        /// positive BaseLineOffset and an image height of 2.
        /// </summary>
        public bool IsXrayCamera() => GetName switch
        {
            DeeTeeCameraName => true,
            SimulatorCameraName when BaseLineOffset > 0 && ImageHeight == 2 => true,
            _ => false
        };

        /// <summary>
        /// Does nothing until StartPublishingProperties has created the monitor.
        /// </summary>
        protected void PublishEvent(CameraRuntimeEvent eventType, string value) => _livePropertiesPublisher?.PublishEvent(eventType, value);

        public virtual bool HasIGenSettings => false;

        /// <summary>
        /// Expected duration times five, at least 10 s, cut to whole seconds. For 100 frames at 50
        /// fps averaging 2: 100 / 50 * 2 = 4 s, times 5 gives 20 s; with ignoreFrames, 15 s more
        /// gives 35 s by default.
        /// </summary>
        public Time TimeOut(long frames, bool ignoreFrames = false)
        {
            float sampleRate = FrameRate;
            float timeSeconds = frames / sampleRate * Math.Max(FramesToAverage, 1);
            var time = new Time.Seconds((long)Math.Max(10, timeSeconds * 5));

            return ignoreFrames ? time.Add(DefaultTimeOut) : time;
        }

        /// <summary>
        /// Waits up to 1 min for the motor to leave Idle, then up to 10 min until the start is
        /// reached or the motor stops scanning. The result tells which, so false means scanning
        /// ended before the position was reached.
        /// </summary>
        public bool WaitForCameraToReachStartPosition(MotorDriver motor, float startPosition)
        {
            ThreadUtil.AwaitOrThrow(() => motor.State != MotorDriver.ScanState.Idle, new Time.MilliSeconds(5), new Time.Minutes(1),
                $"Timeout waiting for sample mover to start for camera {CameraId}.");
            ThreadUtil.AwaitOrThrow(() => motor.IsPositionReached(this, startPosition) || motor.State != MotorDriver.ScanState.Scanning,
                new Time.MilliSeconds(5), new Time.Minutes(10),
                $"Timeout waiting for sample mover to reach start position {startPosition} for camera {CameraId}.");
            return motor.IsPositionReached(this, startPosition);
        }

        public virtual void SynchronizeWithMotor(MotorDriver motor, float startPosition)
        {
            // The result is not checked, so recording starts even if the motor stopped short of
            // the position.
            WaitForCameraToReachStartPosition(motor, startPosition);
            // Frames arriving before this point are ignored, so recorded data begins at the start
            // position.
            StopIgnoringFrames();
            Logger.Debug($"Camera ({CameraId}) start capture on motor position {DataFormat.ToString(motor.Position, 6)}");
        }

        public override string ToString() => $"{base.ToString()} ({Uid})";

        protected MotorDriver? CurrentMotor { get; private set; }

        public virtual void SetMotorForScan(MotorDriver motor) => CurrentMotor = motor;
        public virtual void SetMotorType(string type) { }
        public virtual string FrameDataFormat() => "Raw";

        public virtual void DisableWaits()
        {
        }

        public virtual void EnableWaits()
        {
        }

        public virtual string BadPixels => "";
        public virtual string TelopsCameraCalibrationStatus => "";
        public virtual List<CameraRuntimeEvent> RuntimeEventsToMonitorAndPublish => [CameraRuntimeEvent.CameraTemperature];
        public virtual string SetFilePath => "";
        private CameraLiveMonitor? _livePropertiesPublisher;

        /// <summary>
        /// Disposes any previous monitor first, so repeated calls leave one publisher running; the
        /// interval defaults to 5 s.
        /// </summary>
        public void StartPublishingProperties(TimeSpan? interval = null)
        {
            Logger.Debug($"Starting publishing live properties for camera {CameraId}");
            _livePropertiesPublisher?.Dispose();
            _livePropertiesPublisher = new CameraLiveMonitor(this, Runtime);
            _livePropertiesPublisher.Start(interval ?? TimeSpan.FromSeconds(5));
        }

        private bool _isDisposed;
        private string? _referenceTargetFile;

        /// <summary>
        /// Runs once per instance. Only the disposing path stops capture, and a failure there goes
        /// to ExitWithFatalException; the live monitor is disposed on both paths.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                Logger.Debug($"Disposing CameraId:{CameraId} {GetType().Name}...");
                if (disposing)
                {
                    try
                    {
                        // Dispose managed state
                        StopCapture();
                    }
                    catch (Exception e)
                    {
                        ConsoleUtil.ExitWithFatalException(Logger, e, $"Camera.Dispose");
                    }
                }

                _livePropertiesPublisher?.Dispose();
                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Finalization is suppressed because the disposal has already run.
            GC.SuppressFinalize(this);
        }
    }

    public class CameraException(string message) : Exception(message) { }
}
