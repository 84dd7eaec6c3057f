/*
 * Drives one spectral camera through the zalnetia library. A process-wide CameraManager is built
 * from a settings folder and detects cameras, and Initialize binds this instance to one of them by
 * id and configures lens, trigger, averaging and master/slave role. A capture runs
 * PreCaptureWarmup, then PreCaptureFrames to allocate the frame buffer and start acquisition, then
 * repeated CaptureFrame calls and finally PostCaptureFrames. Each CaptureFrame copies one line
 * into the shared buffer and hands it to a callback with a host timestamp, an offset frame number
 * and a cached temperature. The static Coordinator orders start and stop between master and slave
 * cameras. Shutter and white-reference calls suspend and later restore waits, external trigger and
 * stage synchronization.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;
using zalnetia;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Breeze.Api.Util.StringHelper;
using Camera = zalnetia.Camera;

namespace Jallavia.Hardware.ZalneTia
{
    /// <summary>
    /// Driver wrapper around one zalnetia camera. The CameraManager, the settings folder and the
    /// master/slave Coordinator are static, so every instance in the process shares them; each
    /// instance holds only its own camera handle and frame buffer.
    /// </summary>
    public class ZalneTiaCamera : Device.Devices.Cameras.Camera, IModes, ITemperatureCamera
    {
        /// <summary>
        /// Class-wide logger, used by the static members and by Dispose, which do not have the
        /// per-camera logger.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger(); //Shared logger 
        private static readonly Lock LockObject = new();

        /// <summary>
        /// Assigned in Initialize with the camera type in its name. Any member that logs through it
        /// needs Initialize to have run first.
        /// </summary>
        private NLog.Logger _logger; //Still need the ability to use serial numbers in the log

        /// <summary>
        /// Ticks are 100 ns, so 1e8 ticks is 10 s. CaptureFrame reads the sensor again only when a
        /// frame's timestamp is more than this past the cached reading.
        /// </summary>
        private const long TemperatureDiffTicks = (long)1e8; // 10 s

        /// <summary>
        /// One coordinator for the whole process, so all ZalneTiaCamera instances register with it
        /// by CameraId and take part in the same master/slave sequence.
        /// </summary>
        private static readonly Coordinator Coordinator = new();
        /// <summary>
        /// The shared manager that every instance gets its Camera objects from. Instance replaces
        /// it when a different valid settings folder is requested.
        /// </summary>
        private static CameraManager? _instance;
        /// <summary>
        /// Added to host nanoseconds since the Unix epoch, after they are divided by 100, to form
        /// DateTime ticks in CaptureFrame.
        /// </summary>
        private static readonly long EpochTicks = DateTime.UnixEpoch.Ticks;

        private static ZalneTiaLoggerCallback? _zalnetiaLoggerCallback;
        /// <summary>
        /// Counts constructed instances and is decreased in Dispose while a manager exists. It is
        /// read only to decide whether Instance logs a warning before replacing the manager.
        /// </summary>
        private static int _instanceCounter;


        private Camera? _camera;
        private DataBuffer? _dataBuffer;

        /// <summary>
        /// An empty or null value makes RgbBands fall back to the camera's default bands.
        /// </summary>
        private string? _rgbBands = "";

        /// <summary>
        /// Holds "External" after DisableWaits switched away from the external trigger, so that
        /// EnableWaits can switch back. Initialize seeds it with the Trigger argument.
        /// </summary>
        private string? _previousTrigger;
        private int _bufferSize;
        /// <summary>
        /// Last frame number delivered, already including _frameNumberOffset. PreCaptureFrames
        /// moves it into the offset so that numbering continues across captures.
        /// </summary>
        private long _currentFrame;
        private long _frameNumberOffset;
        private bool _isDisposed;
        private bool _isMaster;
        /// <summary>
        /// Set when CloseShutter suspends stage synchronization, so that OpenShutter turns it back
        /// on.
        /// </summary>
        private bool _toggleStageSynchronization;
        private ImageOptions _imageOption;
        private static string? _settingsFolderPath;
        private bool _synchronizeWithStage;
        private bool _waitsEnabled;
        /// <summary>
        /// Set when waits were disabled by CloseShutter or OnTakeWhiteReference. It tells
        /// OpenShutter or OnWhiteReferenceTaken to enable waits again.
        /// </summary>
        private bool _toggleWaits;
        /// <summary>
        /// Used by SetModeId to recompute the field of view after a lens change. It starts as
        /// "translation" until SetMotorType runs.
        /// </summary>
        private string _motorType = "translation"; // default to translation stage

        public override string? SetFilePath => _settingsFolderPath;

        public ZalneTiaCamera(IRuntime runtime) : base(runtime)
        {
            _instanceCounter++;
        }


        /// <summary>
        /// The master/slave steps in StartAcquisition and PostCaptureFrames run only when this
        /// camera is registered, the coordinator is active and at least one slave exists. Otherwise
        /// the camera starts and stops on its own.
        /// </summary>
        private bool ShouldPreformMasterSlaveSequence =>
            Coordinator.IsCameraParticipant(CameraId) && Coordinator.IsActive && Coordinator.SlaveCount > 0;

        /// <summary>
        /// A folder counts as ZalneTia settings only if it exists and holds at least one file with a
        /// ".set" extension, compared case-insensitively. A missing or null path returns false.
        /// </summary>
        private static bool IsZalneTiaDirectory(string? settingsFilePath)
        {
            if (Directory.Exists(settingsFilePath))
            {
                return Directory
                    .GetFiles(settingsFilePath)
                    .Any(f => string.Equals(Path.GetExtension(f), ".set", StringComparison
                        .InvariantCultureIgnoreCase));
            }

            return false;
        }

        protected override Time DefaultTimeOut => new Time.Minutes(1);

        /// <summary>
        /// Returns the shared manager. It is created on the first call, or replaced when
        /// SetFilePath names a different folder that passes IsZalneTiaDirectory. A different folder
        /// without ".set" files keeps the current manager and its old path. Settings are read
        /// before cameras are detected.
        /// </summary>
        public static CameraManager Instance(CommandArgs arguments)
        {
            lock (LockObject)
            {
                var settingsFilePath = arguments.GetValue("SetFilePath",
                    ZalneTiaHelper.GetZalneTiaDefaultHome());

                // An explicit empty SetFilePath is treated the same as a missing one and uses the
                // default home folder.
                if (string.IsNullOrEmpty(settingsFilePath)) // empty string or null
                {
                    settingsFilePath = ZalneTiaHelper.GetZalneTiaDefaultHome();
                }

                // For example, if the manager was built from folder A and B is requested, it is
                // rebuilt only when B exists and contains a ".set" file. Requesting A again reuses
                // the manager as it is.
                if (_instance == null || (_settingsFolderPath != settingsFilePath &&
                                          IsZalneTiaDirectory(
                                              settingsFilePath)))
                {
                    if (_instance != null && _instanceCounter > 0)
                        Logger.Warn("CameraManager is already initialized, will be disposed");

                    _instance?.Dispose();

                    _settingsFolderPath = settingsFilePath;

                    Logger.Info("ZalneTiaLibrary version: " + CameraManager.getLibraryVersion());
                    Logger.Info("Set path: " + settingsFilePath);

                    _zalnetiaLoggerCallback = ZalneTiaLoggerCallback.GetLoggerCallback(arguments.OnError);

                    _instance = new CameraManager();

                    _instance.readSettingsFromPath(_settingsFolderPath);
                    try
                    {
                        _instance.detectCameras(false);
                    }
                    catch (TargetInvocationException e) when (e.InnerException is SEHException)
                    {
                        throw new InvalidOperationException("Runtime DLL files in conflict.", e);
                    }
                }
            }

            return _instance;
        }


        public static bool HasInstance => _instance != null;

        /// <summary>
        /// By default an unbound camera raises a CodedException. Passing false returns null
        /// instead, which FrameRate, GetCameraType and PostCaptureFrames use to tolerate an unbound
        /// camera.
        /// </summary>
        private Camera? GetCamera(bool throwIfNotConnected = true) =>
            throwIfNotConnected && _camera == null
                ? throw new Breeze.Api.ErrorHandling.CodedException(
                    CodedMessage.ZalneTiaError, "Camera not connected")
                : _camera;

        public override float IntegrationTime
        {
            get
            {
                var camera = GetCamera()!;
                return (float)camera.getIntegrationTime();
            }
            set
            {
                // Rounds to the nearest whole unit by adding 0.5 before truncating, so 12.6
                // becomes 13. The current frame rate and averaging are passed through so that only
                // the integration time changes.
                AdjustCaptureParameters((uint)(value + 0.5f), FrameRate, (ushort)FramesToAverage);
                _logger.Debug("IntegrationTime set to: " + IntegrationTime);
            }
        }


        public override float MaxFrameRate
        {
            get
            {
                var f = 0.0;
                var camera = GetCamera()!;
                // When the query fails, f stays 0. AdjustCaptureParameters treats a maximum of 0
                // as "no cap".
                if (!camera.getParameter("max_framerate", ref f))
                {
                    _logger.Warn("MaxFrameRate: '_camera.getParameter': could not get max_framerate");
                }

                return (float)f;
            }
        }

        /// <summary>
        /// Ids containing "_SN" get a display name. For example "Model_X_SN01" is cut at "_SN" to
        /// "Model_X", its underscores become dashes, and the serial number is appended from
        /// getSerialNumber, giving "Model-X (S/N: &lt;serial&gt;)". Other ids are listed as they
        /// are.
        /// </summary>
        public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
        {
            List<CameraTypeItem> devices = new();

            var instance = Instance(arguments);
            for (uint i = 0; i < instance.getCount(); i++)
            {
                var item = instance.getCameraByIndex(i);

                var id = item.getId();

                if (id.Contains("_SN"))
                {
                    var modifiedId =
                        $"{id.Split("_SN")[0].Replace("_", "-")} (S/N: {item.getSerialNumber()})";
                    devices.Add(new CameraTypeItem(id, modifiedId));
                }
                else devices.Add(new CameraTypeItem(id));
            }

            return devices.ToArray();
        }

        [SuppressMessage("Minor Code Smell", "S3776:Cognitive Complexity of methods should not be too high",
            Justification = "<Pending>")]
        protected void AdjustCaptureParameters(uint integrationTime,
            double frameRate,
            ushort averageFrames)
        {
            _logger.Debug(
                $"AdjustCaptureParameters(integrationTime: {integrationTime}, frameRate: {FormatFrameRate(frameRate)}, averageFrames: {averageFrames}):");

            var camera = GetCamera()!;

            if (IsCapturing()) ExecuteAndLog(camera.stopAcquisition);

            try
            {
                if (frameRate > 0.0)
                {
                    var oldFramePeriod = camera.getFramePeriod();
                    var maxFrameRate = MaxFrameRate;
                    var framePeriod = FrameRateToFramePeriodUs(frameRate);
                    // A maximum of 0 means the camera did not report one, so the requested rate is
                    // kept. Example: a request of 400 fps with a maximum of 300 sets a period of
                    // 3333 µs instead of 2500 µs.
                    if (maxFrameRate > 0.0 && frameRate > maxFrameRate)
                    {
                        _logger.Debug($"Capping frame rate to max: {FormatFrameRate(maxFrameRate)}");
                        framePeriod = FrameRateToFramePeriodUs(maxFrameRate); // Set to max possible framerate
                    }

                    // The integration time is applied only after the new period is accepted. If it
                    // is then refused, the old period is restored so that period and exposure are
                    // not left mismatched.
                    if (ExecuteAndLog(() => camera.setFramePeriod(framePeriod)) ==
                        ReturnCode.RETURN_CODE_OK)
                    {
                        if (ExecuteAndLog(() => camera.setIntegrationTime(integrationTime)) !=
                            ReturnCode.RETURN_CODE_OK)
                        {
                            _logger.Warn(
                                $"Could not set integration time after setting frame period. Restoring previous frame period: {oldFramePeriod}");
                            ExecuteAndLog(() => camera.setFramePeriod(oldFramePeriod));
                        }
                    }

                    // 200 remains the value used below if the camera cannot report its readout
                    // time.
                    var readoutTime = 200u;
                    if (!camera.getParameter("readout_time", ref readoutTime))
                    {
                        _logger.Warn("AdjustCaptureParameters: '_camera.getParameter': could not get readout_time");
                    }

                    _logger.Debug($"readout_time read from camera: {readoutTime}");


                    // Example: period 10000, readout 200, integration 9900. The sum 10100 exceeds
                    // 10000, so integration is set to 10000 - 200 = 9800.
                    if (integrationTime + readoutTime > framePeriod) // Ensure exposure time does not exceed frame time
                    {
                        _logger.Debug(
                            $"Integration time exceeds the maximum possible given the frame rate. Setting it to framePeriod - readoutTime: {framePeriod - readoutTime}");
                        ExecuteAndLog(() => camera.setIntegrationTime(framePeriod - readoutTime));
                    }
                }

                ExecuteAndLog(() => camera.setAverageFrames(averageFrames));
            }
            finally
            {
                if (IsCapturing())
                    StartAcquisition();
            }
        }


        /// <summary>
        /// Rounds to the nearest microsecond. 30 fps gives 1e6 / 30 = 33333.33, plus 0.5, truncated
        /// to 33333 µs. Callers only pass positive rates.
        /// </summary>
        private static uint FrameRateToFramePeriodUs(double frameRate)
        {
            return (uint)(1e6 / frameRate + 0.5);
        }

        public override int FramesToAverage
        {
            get
            {
                var camera = GetCamera();
                return camera!.getAverageFrames();
            }
            set
            {
                // The current integration time is truncated here rather than rounded, so 12.6 is
                // passed on as 12.
                AdjustCaptureParameters((uint)IntegrationTime, FrameRate, (ushort)value);
                _logger.Debug("FramesToAverage set to: " + FramesToAverage);
            }
        }

        public override string? SpectralROI
        {
            get
            {
                var camera = GetCamera();

                // Returns a marker string when the camera has no spectral ROI. Otherwise the ROI
                // values are joined with ';'.
                if (!camera!.getSpectralROISupport()) return "SPECTRAL_NOT_SUPPORTED";

                return string.Join(";", camera.getSpectralROI());
            }
            set
            {
                // Expects semicolon-separated integers, such as "10;20;30". A non-OK return code
                // becomes a CodedException that carries the serial number.
                if (ExecuteAndLog(() => GetCamera()!.setSpectralROI(new IntVector(value!.Split(';').Select(int.Parse)))) !=
                    ReturnCode.RETURN_CODE_OK)
                    throw new Breeze.Api.ErrorHandling.CodedException(
                        CodedMessage.ZalneTiaError, "Could not set spectral ROI, S/N:" + SerialNo);
            }
        }

        public override string? SpatialROI
        {
            get
            {
                var camera = GetCamera();
                uint offset = 0, size = 0;
                var result = camera!.getSpatialROI(ref offset, ref size);
                // Any return code other than OK and "not supported" throws rather than returning a
                // string.
                return result switch
                {
                    ReturnCode.RETURN_CODE_PARAMETER_NOT_SUPPORTED => "SPATIAL_NOT_SUPPORTED",
                    ReturnCode.RETURN_CODE_OK => $"{offset};{size}",
                    _ => throw new Breeze.Api.ErrorHandling.CodedException(
                        CodedMessage.ZalneTiaError, "Unsupported result: " + result),
                };
            }
            set
            {
                // Expects "offset;size", for example "100;512" sets offset 100 and size 512. A
                // failing return code is only logged.
                ExecuteAndLog(() =>
                    GetCamera()!.setSpatialROI(uint.Parse(value!.Split(";")[0]), uint.Parse(value!.Split(";")[1])));
            }
        }

        public override float FrameRate
        {
            get
            {
                // Never throws. It returns 0 when no camera is bound or the period is 0. A period
                // of 20000 µs gives 50 fps.
                var camera = GetCamera(false);
                if (camera != null)
                {
                    var framePeriod = camera.getFramePeriod();
                    if (framePeriod > 0) return 1e6f / framePeriod;
                }

                return 0;
            }
            set
            {
                // Passes the camera's current integration time unchanged, so only the frame rate
                // and, through clamping, possibly the exposure change.
                AdjustCaptureParameters(GetCamera()!.getIntegrationTime(), value, (ushort)FramesToAverage);
                _logger.Debug("FrameRate set to: " + FormatFrameRate(FrameRate));
            }
        }

        public override int ImageWidth => (int)GetCamera()!.getSpatialSize();


        public override int ResampledSpatialSize
        {
            get
            {
                var camera = GetCamera()!;
                uint maxSpatialSize = 0;
                var success = camera.getParameter("resampled_spatial_size", ref maxSpatialSize);
                // The resampled size is used only when the parameter query succeeded, resampling
                // is reported off, the max spatial size differs from the queried value and the
                // resampled size is positive. In every other case the native spatial size is
                // returned.
                if (!camera.getResamplingEnabled() & success && camera.getMaxSpatialSize() != maxSpatialSize)
                {
                    var resampled = (int)camera.getResampledSpatialSize();
                    if (resampled > 0) return resampled;
                }

                return (int)camera.getSpatialSize();
            }
        }

        public override int ImageHeight => (int)GetCamera()!.getSpectralSize();

        public override string Wavelengths => ZalneTiaHelper.GetWavelengthsFromVector(GetCamera()!.getSpectralCalibrationMatrix());

        public override string? AllWavelengths => ZalneTiaHelper.GetWavelengthsFromVector(GetCamera()!.getFullSpectralCalibrationMatrix());

        public override float MaxSignal => GetCamera()!.getMaxPixelValue();

        public override string ImageOption => _imageOption.ToString();

        public override string SerialNo
        {
            get
            {
                try
                {
                    var serialNo = GetCamera()!.getSerialNumber();
                    return serialNo.ToString();
                }
                catch
                {
                    return "N/A";
                }
            }
        }

        public override float Temperature
        {
            get
            {
                // A positive test value replaces the sensor reading entirely.
                if (TemperatureForTest > 0)
                {
                    return TemperatureForTest;
                }

                double f = 0;
                var camera = GetCamera()!;
                var result = camera.getSensorTemperature(ref f);
                // On failure the error is logged and f is returned as it stands, which is 0 unless
                // the library wrote to it.
                if (result != ReturnCode.RETURN_CODE_OK)
                {
                    _logger.Error(
                        $"Getting of sensor temperature returned: {result}, S/N:{SerialNo}");
                }

                return (float)f;
            }
        }

        public float TemperatureForTest { get; set; }

        /// <summary>
        /// A temperature paired with the UTC ticks at which it was read. CaptureFrame compares
        /// these ticks with frame timestamps to limit sensor reads.
        /// </summary>
        public record TemperatureTime(float Value, long UtcTicks);

        public TemperatureTime? CurrentTemperatureTime { get; set; }
        /// <summary>
        /// Filled in Initialize for the two supported model ids, with one row per spectral row
        /// (ImageHeight) and two columns. It stays null for every other model.
        /// </summary>
        public float[,]? TemperatureAdjustment { get; set; }
        public float TemperatureDiff { get; set; }

        public override DataSize DataSize => DataSize.Uint16;


        public override Interleave Interleave => Interleave.BSQ;


        public override string?  GetName => "ZalneTia SDK";

        public override string? GetCameraType => GetCamera(false)?.getId();
        /// <summary>
        /// BinaryHeader builds a new header from the camera on each access.
        /// </summary>
        public override int? DataIgnoreValue => (int)BinaryHeader.data_ignore_value;


        public override string? RgbBands
        {
            get
            {
                // An explicitly set value takes precedence over the camera's defaults.
                if (_rgbBands?.Length > 0) return _rgbBands;

                var rgb_bands = GetCamera()?.getDefaultBands();

                // The camera's band indices are one-based and are converted to zero-based, so r =
                // 50, g = 30, b = 10 become "49;29;9".
                return $"{MakeZeroBased(rgb_bands.r)};{MakeZeroBased(rgb_bands.g)};{MakeZeroBased(rgb_bands.b)}";
            }
            set { _rgbBands = value; }
        }

        /// <summary>
        /// Maps 0 to 0 so the unsigned subtraction cannot wrap around. 1 and 0 both give 0, and 5
        /// gives 4.
        /// </summary>
        private static uint MakeZeroBased(uint u) => u == 0 ? 0 : u - 1;

        public override string ReadoutTime
        {
            get
            {
                var value = 0u;
                // The result is false only when the parameter query itself fails, in which case
                // "0" is returned.
                if (GetCamera()?.getParameter("readout_time", ref value) == false)
                {
                    _logger.Warn(
                        $"ReadoutTime: '_camera.getParameter': could not get readout_time");
                }

                return $"{value}";
            }
        }

        public override string? ReMatrix
        {
            get
            {
                var remapMatrix = GetCamera()!.getREMatrix();

                // One double per pixel. For example 224 rows × 1024 columns × 8 bytes = 1835008
                // bytes, which are then Base64 encoded.
                var bytes = new byte[ImageHeight * ImageWidth * sizeof(double)];
                remapMatrix.copyToBytes(bytes);
                return Convert.ToBase64String(bytes);
            }
        }

        public override string? BadPixels
        {
            get
            {
                var buffer = GetCamera()!.getBadPixels();
                var values = new int[buffer.size];
                buffer.copyToDestination(values);
                return string.Join(";", values);
            }
        }

        /// <summary>
        /// OnTakeWhiteReference and OnWhiteReferenceTaken form a pair. Waits that were on are
        /// disabled for the white reference and re-enabled afterwards through _toggleWaits, the
        /// same flag the shutter methods use.
        /// </summary>
        public override void OnTakeWhiteReference()
        {
            if (_waitsEnabled)
            {
                _toggleWaits = true;
                DisableWaits();
            }
        }

        public override void OnWhiteReferenceTaken()
        {
            if (_toggleWaits)
            {
                _toggleWaits = false;
                EnableWaits();
            }
        }

        /// <summary>
        /// The getter reports "Internal" only when the camera says it does not use an external
        /// trigger. The setter matches "Internal" and "External" case-insensitively and ignores any
        /// other string, such as "Default".
        /// </summary>
        public string Trigger
        {
            get => GetCamera()?.getUseExternalTrigger() == false ? "Internal" : "External";
            set {
                if (EqualsIgnoreCase(value, "Internal")) ExecuteAndLog(() => GetCamera()!.setUseExternalTrigger(false));
                if (EqualsIgnoreCase(value, "External")) ExecuteAndLog(() => GetCamera()!.setUseExternalTrigger(true));
            }
        }

        // Lens and drive sensors combination
        public static string[] GetModes(CommandArgs arguments)
        {
            // Each entry is "index#lens name", such as "0#<lens name>". When no camera matches
            // CameraType, the list is empty.
            var camera = GetCameraByName(arguments);
            var lensCount = camera?.getLensCount() ?? 0;
            var modeList = new List<string>();
            for (uint i = 0; i < lensCount; i++)
            {
                modeList.Add($"{i}#{camera!.getLensNameFromId(i)}");
            }


            return modeList.ToArray();
        }


        /// <summary>
        /// Switches to the given lens, accepting "no change" as success. The field of view is then
        /// recomputed for the current motor type, because it depends on both lens and motor.
        /// </summary>
        public void SetModeId(int modeId)
        {
            // return codes  -4002 = NoChange (Lens is already set to the desired id)
            var returnCode = ExecuteAndLog(() => GetCamera()!.useLensId((uint)modeId));
            if (returnCode is not (ReturnCode.RETURN_CODE_OK or ReturnCode.RETURN_CODE_NO_CHANGE))
                throw new Breeze.Api.ErrorHandling.CodedException(
                    CodedMessage.ZalneTiaError,
                    $"Could not set Lens id: '{modeId}'. `useLensId` returned {returnCode} ({((int)returnCode)})");

            UpdateFieldOfViewFromLensAndMotor(_motorType);
        }

        public string GetMode() => GetCamera()!.getLensName();

        public int GetModeId() => (int)GetCamera()!.getLensId();

        /// <summary>
        /// Runs the camera call, has the helper log it with the serial number and calling member
        /// name, and returns the code without throwing.
        /// </summary>
        private ReturnCode ExecuteAndLog(Func<ReturnCode> cameraAction, string context = "",
            [CallerMemberName] string? caller = null) =>
            ZalneTiaHelper.ExecuteAndLog(cameraAction, context, SerialNo, caller);

        /// <summary>
        /// Throws when the code is not OK and is missing from expectedReturnCodes. With no extra
        /// codes given, the array is empty, so any non-OK code throws. A listed code, as in the
        /// single-camera start, is tolerated.
        /// </summary>
        private void ExecuteAndThrow(Func<ReturnCode> cameraAction, string? errorMessage, string context = "",
            params ReturnCode[]? expectedReturnCodes)
        {
            var returnCode = cameraAction.Invoke();
            if (returnCode != ReturnCode.RETURN_CODE_OK && expectedReturnCodes != null &&
                !expectedReturnCodes.Contains(returnCode))
                throw new Breeze.Api.ErrorHandling.CodedException(
                    CodedMessage.ZalneTiaError,
                    $"{errorMessage}. {cameraAction} [{context}] [S/N: {SerialNo}] returned {returnCode} ({(int)returnCode}).");
        }

        /// <summary>
        /// Non-finite or non-positive rates print as zero. 29.97 prints as "29.97 fps (33367 µs)".
        /// </summary>
        private static string FormatFrameRate(double frameRate)
        {
            if (double.IsNaN(frameRate) || double.IsInfinity(frameRate) || frameRate <= 0.0)
                return "0.00 fps (0 µs)";

            var us = FrameRateToFramePeriodUs(frameRate);
            return $"{frameRate:0.##} fps ({us} µs)";
        }

        private static string FormatFrameRate(float frameRate) => FormatFrameRate((double)frameRate);

        /// <summary>
        /// True means the shutter reports closed.
        /// </summary>
        public override bool Shutter =>
            GetCamera()!.getShutterStatus() == ShutterStatus.SHUTTER_STATUS_CLOSED;

        public bool WaitsEnabled => _waitsEnabled;

        /// <summary>
        /// Does nothing if waits are already enabled. Otherwise it restores the external trigger
        /// saved by DisableWaits and resumes a paused master/slave sequence.
        /// </summary>
        public override void EnableWaits()
        {
            if (_waitsEnabled)
            {
                _logger.Debug($"EnableWaits: already enabled");
                return;
            }

            _waitsEnabled = true;
            _logger.Debug($"EnableWaits: Trigger: {Trigger}");
            if (_previousTrigger == "External")
            {
                Trigger = _previousTrigger;
            }

            if (ShouldPreformMasterSlaveSequence) Coordinator.ResumeSequence();
        }

        /// <summary>
        /// Forces the internal trigger, remembering a previous non-internal trigger as "External".
        /// Pausing the coordinator makes StartAcquisition and PostCaptureFrames skip the
        /// master/slave steps until EnableWaits resumes it.
        /// </summary>
        public override void DisableWaits()
        {
            if (!_waitsEnabled)
            {
                _logger.Debug($"DisableWaits: already disabled");
                return;
            }

            _waitsEnabled = false;
            _logger.Debug($"DisableWaits: Trigger: {Trigger}");
            if (Trigger != "Internal")
            {
                _previousTrigger = "External";
                Trigger = "Internal";
            }

            if (ShouldPreformMasterSlaveSequence) Coordinator.PauseSequence();
        }

        /// <summary>
        /// Reverses CloseShutter by restoring the stage synchronization and waits that CloseShutter
        /// suspended.
        /// </summary>
        public override void OpenShutter()
        {
            var camera = GetCamera()!;
            ExecuteAndLog(camera.openShutter);

            if (_toggleStageSynchronization)
            {
                _toggleStageSynchronization = false;
                _synchronizeWithStage = true;
            }

            if (_toggleWaits)
            {
                _toggleWaits = false;
                EnableWaits();
            }
        }

        /// <summary>
        /// Suspends stage synchronization and waits while the shutter is closed, marking each with
        /// a toggle flag so that OpenShutter can restore exactly what was active.
        /// </summary>
        public override void CloseShutter()
        {
            var camera = GetCamera()!;
            ExecuteAndLog(camera.closeShutter);

            if (_synchronizeWithStage)
            {
                _toggleStageSynchronization = true;
                _synchronizeWithStage = false;
            }

            if (_waitsEnabled)
            {
                _toggleWaits = true;
                DisableWaits();
            }
        }


        /// <summary>
        /// Binds and configures the camera. The order matters: lookup, settings diagnostics,
        /// waiting until the camera is ready, init with buffer counts, lens selection,
        /// initAcquisition, then trigger, averaging, motor type, temperature model, image option
        /// and coordinator role. An aborted progress during the ready wait returns early with the
        /// camera still uninitialized.
        /// </summary>
        public override void Initialize(CommandArgs arguments)
        {
            // When the requested id is missing, the thrown message lists every detected camera id.
            var camera = _camera = GetCameraByName(arguments);
            if (camera == null)
            {
                var manager = Instance(arguments);
                var cameraType = arguments.GetValue("CameraType", "");
                var stringBuilder = new StringBuilder();
                stringBuilder.AppendLine("Could not find requested camera:");
                stringBuilder.AppendLine(cameraType);
                stringBuilder.AppendLine();
                stringBuilder.AppendLine("Available cameras are:");
                stringBuilder.AppendLine();
                for (var i = 0; i < manager.getCount(); i++)
                {
                    stringBuilder.AppendLine(manager.getCameraByIndex((uint)i).getId());
                }

                throw new InvalidOperationException(stringBuilder.ToString());
            }

            var numBuffer = arguments.GetValueInt("BufferSize", 1024);
            var numBufferPreProcessing = arguments.GetValueInt("BufferSizePreProcessing", 128);
            var progressManager = arguments.ProgressManager;
            // Per-camera logger name, so log lines from several cameras can be told apart.
            _logger = NLog.LogManager.GetLogger($"{typeof(ZalneTiaCamera).Namespace}.{nameof(ZalneTiaCamera)}`{GetCameraType}");
            {
                // Each problem category is added to Warnings as a "title=text;" entry, while the
                // details go to the log.
                if (camera.getLensSettingMismatchCount() > 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"The settings files for the camera {camera.getId()} have {camera.getLensSettingMismatchCount()} inconsistencies. Please adjust the settings listed below or you might experience undefined behavior:");
                    for (uint i = 0; i < camera.getLensSettingMismatchCount(); i++)
                    {
                        sb.AppendLine(camera.getLensSettingMismatchByIndex(i));
                    }

                    _logger.Warn(sb.ToString());
                    Warnings = string.Concat(Warnings, $"Inconsistent settings files=Refer to the Runtime log for how to fix the {camera.getLensSettingMismatchCount()} inconsistencies for camera {camera.getId()}.;");

                }

                if (camera.getLensSettingErrorCount() > 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"The settings files for the camera {camera.getId()} have {camera.getLensSettingErrorCount()} errors. Please correct the following errors to ensure proper operation:");
                    for (uint i = 0; i < camera.getLensSettingErrorCount(); i++)
                    {
                        sb.AppendLine(camera.getLensSettingErrorByIndex(i));
                    }

                    _logger.Warn(sb.ToString());
                    Warnings = string.Concat(Warnings,
                        $"Errors in settings files=Refer to the Runtime log for how to fix the {camera.getLensSettingErrorCount()} errors for camera {camera.getId()}.;");
                }

                // Polls every 500 ms and shows the current temperature in the progress text until
                // the camera is ready.
                while (!camera.readyForInit())
                {
                    if (progressManager?.IsAborted() == true) return;

                    progressManager!.InfoText = $"Camera {camera.getId()} is cooling down. " +
                                                $"Current temperature: {DataFormat.FormatTemperature(Temperature)}";
                    ThreadUtil.Sleep(500);
                }

                // Initialize the connection to the camera
                ExecuteAndLog(() => camera.init((uint)numBuffer, (uint)numBufferPreProcessing));

                // Lens 0 is used when no LensId is given. SetModeId relies on the lens setting and
                // _motorType to compute the field of view.
                var lensId = arguments.GetValueInt("LensId", 0);
                _logger.Debug($"Setting lens to id '{lensId}'");
                SetModeId(lensId);

                var resamplingSpectral = false;
                var resamplingSpatial = false;
                var resamplingEnabled = camera.getResamplingEnabled(ref resamplingSpectral, ref resamplingSpatial);
                _logger.Debug(
                    $"getResamplingEnabled returned: {resamplingEnabled}. spectral = {resamplingSpectral}, spatial = {resamplingSpatial}. getResampledSpectralSize: {camera.getResampledSpectralSize()}. getResampledSpatialSize: {camera.getResampledSpatialSize()}");
                _logger.Debug(
                    $"getBinningSupported: {camera.getBinningSupported()}. getSpectralBinning: {camera.getSpectralBinning()}. getSpatialBinning: {camera.getSpatialBinning()}");

                ExecuteAndLog(camera.initAcquisition);

                // Set the trigger mode
                if (arguments.Contains("ExternalTrigger"))
                {
                    ExecuteAndLog(() => camera.setUseExternalTrigger(arguments.GetValueBool("ExternalTrigger")));
                }

                // Goes through AdjustCaptureParameters, using the frame rate and integration time
                // the camera currently reports.
                FramesToAverage = arguments.GetValue("FramesToAverage", 1);
                SetMotorType(arguments.GetValue("MotorType", "translation"));

                var modelId = camera.getModelId();
                // Only these two model ids load a temperature compensation model.
                if (modelId is zalnetia.ZalneTiaCamera.ZalneTiaModelId.ZalneTiaModelIdVNIR1800SWIRMercury or zalnetia.ZalneTiaCamera.ZalneTiaModelId.ZalneTiaModelSpectra50KW17KUSSST)
                {
                    var tcm = camera.getTemperatureCompensationModel();
                    if (tcm != null && tcm.getList().Count > 0)
                    {
                        // The flat list holds column 0 for all rows, then column 1 for all rows.
                        // With ImageHeight 3, [a0,a1,a2,b0,b1,b2] gives row 1 = (a1, b1).
                        var tcmValues = tcm.getList(); // two col, spec dim as row first half * col second half
                        TemperatureAdjustment = new float[ImageHeight, 2];
                        for (var i = 0; i < TemperatureAdjustment.GetLength(0); i++)
                        {
                            TemperatureAdjustment[i, 0] = (float)tcmValues[i];
                            TemperatureAdjustment[i, 1] = (float)tcmValues[TemperatureAdjustment.GetLength(0) + i];
                        }

                        TemperatureDiff = arguments.GetValue("TemperatureDiff", 0.5f);
                    }
                }

                // "RAW_BP" is used when no ImageOption is given.
                _imageOption = GetImageOption(arguments.GetValue("ImageOption", "RAW_BP"));


                // "Master" and "Slave" are matched case-insensitively. Any other value removes
                // this CameraId from the coordinator.
                var controlMode = arguments.GetValue("ControlMode", "Disabled");
                _isMaster = EqualsIgnoreCase(controlMode, "Master");
                if (_isMaster)
                {
                    Coordinator.RegisterMaster(arguments.GetValueInt("CameraId", 0));
                }
                else if (EqualsIgnoreCase(controlMode, "Slave"))
                {
                    Coordinator.RegisterSlave(arguments.GetValueInt("CameraId", 0));
                }
                else
                {
                    Coordinator.UnregisterParticipant(arguments.GetValueInt("CameraId", 0));
                }

                // The default "Default" matches neither trigger name, so the trigger stays as the
                // camera has it, while _previousTrigger still holds the argument.
                _previousTrigger = Trigger = arguments.GetValue("Trigger", "Default");
                _waitsEnabled = true;

                CameraPushesFrames = false; // Determines which mode to run in

                // In callback mode, acquisition starts here and a background task keeps calling
                // CaptureFrame until the camera is disposed.
                if (CameraPushesFrames) // Callback mode
                {
                    StartAcquisition();
                    Task.Run(() =>
                    {
                        while (!_isDisposed)
                        {
                            CaptureFrame(OnFrameCallback!);
                        }
                    });
                }
            }
        }

        public override void SetMotorType(string motorType)
        {
            UpdateFieldOfViewFromLensAndMotor(_motorType = motorType);
        }

        /// <summary>
        /// Uses the helper's field of view when it is positive. Otherwise it falls back to
        /// ImageWidth, which is a pixel count.
        /// </summary>
        private void UpdateFieldOfViewFromLensAndMotor(string motorType)
        {
            var fieldOfView = ZalneTiaHelper.GetFieldOfView(GetCamera()!, motorType);
            if (fieldOfView > 0)
            {
                FieldOfView = (float)fieldOfView;
            }
            else
            {
                _logger.Warn($"UpdateFieldOfViewFromLensAndMotor: could not get FieldOfView. Fall back to ImageWidth");
                FieldOfView = ImageWidth;
            }
        }

        /// <summary>
        /// Returns the first enum value, in declaration order, whose name ends with the given text,
        /// compared case-sensitively. "RAW_BP" matches IMAGE_OPTION_RAW_BP. Empty or unmatched text
        /// gives IMAGE_OPTION_RAW_BP.
        /// </summary>
        private static ImageOptions GetImageOption(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                var options = Enum.GetValues<ImageOptions>();
                if (value != null)
                    foreach (var option in options)
                        if (option.ToString().EndsWith(value))
                            return option;
            }

            return ImageOptions.IMAGE_OPTION_RAW_BP;
        }

        /// <summary>
        /// Returns the first camera whose id equals CameraType exactly, or null. Because it goes
        /// through Instance, it may rebuild the shared manager as a side effect.
        /// </summary>
        private static Camera? GetCameraByName(in CommandArgs arguments)
        {
            var cameraType = arguments.GetValue("CameraType", "");
            var manager = Instance(arguments);
            for (uint i = 0; i < manager.getCount(); i++)
            {
                Camera cam = manager.getCameraByIndex(i);
                if (cameraType == cam.getId())
                {
                    return cam;
                }
            }

            return null;
        }


        public override void WaitUntilIgnoredFrames()
        {
            // With an external trigger, the base class wait for ignored frames is skipped.
            if (Trigger != "External") base.WaitUntilIgnoredFrames();
        }

        /// <summary>
        /// Stage synchronization set here makes CaptureFrame drop frames until the stage reports
        /// its target speed.
        /// </summary>
        public override void SetMotorForScan(MotorDriver motor)
        {
            // Stage metadata and target-speed gating apply only to the ZalneTia stepper table. For
            // any other motor both are cleared.
            if (motor is ZalneTiaMotorDriverBase.ZalneTiaStepperTableMotor zalneTiaMotor)
            {
                var camera = GetCamera()!;
                camera.setIncludeStageMetadata(zalneTiaMotor.Stage);
                _synchronizeWithStage = true;
            }
            else
            {
                var camera = GetCamera()!;
                camera.setIncludeStageMetadata(null);
                _synchronizeWithStage = false;
            }
        }

        /// <summary>
        /// In pull mode this blocks until the camera's pre-acquisition finishes. A master also
        /// prepares the coordinator sequence here, before PreCaptureFrames starts acquisition.
        /// </summary>
        public override void PreCaptureWarmup(IBreezeProgress progress)
        {
            if (!CameraPushesFrames)
            {
                var camera = GetCamera()!;
                ExecuteAndLog(camera.preAcquisition);
                camera.waitForPreAcquisitionComplete();
            }

            if (_isMaster)
            {
                Coordinator.PrepareSequence();
            }
        }

        public override void PreCaptureFrames()
        {
            // Frame numbers continue across captures. If the last capture ended at 500, the
            // camera's frame n is reported as 500 + n.
            _frameNumberOffset = _currentFrame;
            _currentFrame = 0;

            // Seeds the cached temperature, which CaptureFrame relies on being set.
            CurrentTemperatureTime = new TemperatureTime(Temperature, PrecisionTime.UtcTicks);

            var length = ImageHeight * ImageWidth;
            // Two bytes per 16-bit pixel. For example 224 × 1024 pixels give 458752 bytes, reused
            // for every frame in this capture.
            _bufferSize = length * sizeof(ushort);

            var data = new byte[_bufferSize];
            _dataBuffer = new DataBuffer(ref data);


            if (!CameraPushesFrames) StartAcquisition();
        }

        [SuppressMessage("Style", "IDE0072:Add missing cases",
            Justification =
                "Easier code with throw in default case, because we prefer to handle all cases individually")]
        private void StartAcquisition()
        {
            var camera = GetCamera()!;
            // The frame period is in µs, so dividing by 1000 gives ms. A 10000 µs period gives
            // 3000 + 110 × 10 = 4100 ms.
            var timeoutMs =
                (uint)(3000.0 +
                       110U * camera.getFramePeriod() / 1000.0); // recommended timeout is how long to get 100 frames
            // A paused sequence, or no sequence at all, falls back to a plain single-camera start.
            if (ShouldPreformMasterSlaveSequence && !Coordinator.IsPaused)
            {
                _logger.Debug("Start master-slave sequence");
                try
                {
                    if (_isMaster)
                    {
                        _logger.Debug("Start master");
                        // The master waits until the slaves have armed. Slaves start without
                        // waiting and then signal, and only after that does the master enable its
                        // event output and start.
                        Coordinator.WaitForSlaves();
                        _logger.Debug("Master done waiting for slaves");

                        ExecuteAndThrow(() =>
                                camera.setEventOutputEnabled(true),
                            "Could not set EventOutputEnabled(true)", "master");

                        // A failed master start is only logged, unlike the slave calls, which
                        // throw.
                        ExecuteAndLog(() => camera.startAcquisition(timeoutMs),
                            $"Could not start acquisition (timeout {timeoutMs} ms)", "master");
                    }
                    else
                    {
                        _logger.Debug("Start slave");

                        ExecuteAndThrow(() =>
                                camera.setEventOutputEnabled(true),
                            "Could not set EventOutputEnabled(true)", "slave");

                        ExecuteAndThrow(camera.startAcquisitionNoWait,
                            "Could not start acquisition, no wait", "slave");

                        Coordinator.SignalSlaveStart();
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error during StartAcquisition with master-slave sequence");
                    throw;
                }
            }
            else
            {
                // An "acquisition target not reached" result is tolerated here. Any other non-OK
                // code throws.
                ExecuteAndThrow(() => camera.startAcquisition(timeoutMs),
                    $"Could not start acquisition (timeout {timeoutMs} ms)", "noSequence",
                    ReturnCode.RETURN_CODE_ACQUISITION_NOT_TARGET_REACH);
            }
        }



        public override void CaptureFrame()
        {
            CaptureFrame(OnFrameCallback!);
        }

        /// <summary>
        /// Pulls the next line from the camera. When there is no callback, no line or an empty
        /// buffer, it returns without counting or delivering anything.
        /// </summary>
        public void CaptureFrame(OnFrameCallback callback)
        {
            var line = _camera?.getNextImage(_imageOption, 500);
            if (callback == null || line == null || line.buffer.size == 0) return;

            // While stage synchronization is on and the callback is not already ignoring frames,
            // lines taken before the stage reaches target speed are counted as ignored and not
            // delivered.
            if (_synchronizeWithStage && callback.IgnoreFrames == false && !line.stage.target_speed_reached)
            {
                callback.IgnoreFrameCount += 1;
                return;
            }

            // Nanoseconds divided by 100 give ticks. One second after the epoch (1e9 ns) adds
            // 10000000 ticks to EpochTicks.
            var utcTicks = EpochTicks + (long)(line.timestamp_host_ns / 100);

            // The same buffer is overwritten for every frame, so the callback has to use the data
            // before the next CaptureFrame call.
            line.buffer.copyToBytes(_dataBuffer!.Data);
            var frameNumber =
                (long)line.stat.frame_number + _frameNumberOffset;
            var behindFrames = (int)line.stat.behind_frames;

            // The temperature is read again at most once per 10 s of frame time, and otherwise the
            // cached value goes with the frame.
            if (utcTicks - CurrentTemperatureTime!.UtcTicks > TemperatureDiffTicks)
            {
                CurrentTemperatureTime = new TemperatureTime(Temperature, utcTicks);
            }

            callback.OnFrame(_dataBuffer, utcTicks, frameNumber, behindFrames, CurrentTemperatureTime.Value);
            _currentFrame = frameNumber;
        }

        /// <summary>
        /// Stops acquisition after a pull-mode capture. In a sequence the master stops and signals
        /// first, and a slave waits for that signal before stopping. The status is then polled
        /// every 50 ms for up to five seconds, throwing if it never reports stopped.
        /// </summary>
        public override void PostCaptureFrames()
        {
            _logger.Debug($"PostCaptureFrames - IgnoredFramesCount: {IgnoredFramesCount}");
            var camera = GetCamera(false);
            if (!CameraPushesFrames && camera != null)
            {
                camera.releaseImage();
                if (ShouldPreformMasterSlaveSequence && !Coordinator.IsPaused)
                {
                    _logger.Debug("Stop master-slave sequence");
                    if (_isMaster)
                    {
                        ExecuteAndLog(camera.stopAcquisition, "master");

                        ExecuteAndLog(() => camera.setEventOutputEnabled(false), "master");

                        Coordinator.SignalMaster();
                    }
                    else
                    {
                        Coordinator.WaitForMaster();
                        ExecuteAndLog(camera.stopAcquisition, "slave");

                        ExecuteAndLog(() => camera.setEventOutputEnabled(false), "slave");
                    }
                }
                else
                {
                    ExecuteAndLog(camera.stopAcquisition);
                }

                bool HasAcquisitionStoppedConfirmation() =>
                    camera.getAcquisitionStatus() == AcquisitionStatus.ACQUISITION_STOPPED;

                ThreadUtil.AwaitOrThrow(HasAcquisitionStoppedConfirmation, new Time.MilliSeconds(50),
                    Time.FiveSeconds, "Failed to acquire STOPPED status");
            }
        }

        /// <summary>
        /// A new header is built from the camera and the ignored frame count on each access.
        /// </summary>
        public override ZalneTiaHeader BinaryHeader => ZalneTiaHelper.CreateHeader(GetCamera()!, IgnoredFramesCount);


        /// <summary>
        /// The lens working distance is reported in cm. The field of view is converted from radians
        /// to degrees, so 0.5 rad becomes about 28.65.
        /// </summary>
        public override void AddSpecificProperties(MetaDictionary dictionary)
        {
            var camera = GetCamera()!;
            dictionary.Add("FramesToAverage", FramesToAverage);
            dictionary.Add("Lens", camera.getLensNameFromId(camera.getLensId()));
            dictionary.Add("SerialNumber", SerialNo);
            var workingDistanceCm = 0.0;
            ExecuteAndLog(() => camera.getLensWorkingDistance(ref workingDistanceCm));
            dictionary.Add("LensWorkDistance", workingDistanceCm);
            var fieldOfViewRadians = 0.0;
            ExecuteAndLog(() => camera.getLensFieldOfView(ref fieldOfViewRadians));
            dictionary.Add("LensDegree", fieldOfViewRadians * (180.0 / Math.PI));
        }

        /// <summary>
        /// Runs only once. Errors while stopping the camera are swallowed, and other errors are
        /// logged at debug level. The shared CameraManager stays alive for other instances, and
        /// base.Dispose is always called.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                _isDisposed = true;

                if (disposing)
                    try
                    {
                        if (_instance != null) _instanceCounter -= 1;

                        if (_camera != null)
                        {
                            try
                            {
                                _camera.releaseImage();
                                ExecuteAndLog(_camera.stopAcquisition);
                            }
                            catch
                            {
                                // ignored
                            }

                            _camera.Dispose();
                            _camera = null;
                        }

                        Coordinator.UnregisterParticipant(CameraId);
                    }
                    catch (Exception e)
                    {
                        Logger.Debug(e, $"Dispose error");
                    }
            }

            base.Dispose(disposing);
        }
    }
}
