/*
 * Drives an FTIR hyperspectral camera through the ZalneTia library and turns each measured data
 * cube into frames for the base camera pipeline. Initialize finds the camera whose id matches the
 * CameraType argument, waits out cooling, calibrates when the status is not nominal, and reads the
 * spectral calibration that sets ImageHeight and Wavelengths. A capture runs PreCaptureFrames,
 * which stores the current data-cube count in _dataCubeIndex, then CaptureFrame per position, then
 * PostCaptureFrames, which stops recording and clears the cubes. CaptureFrame waits for a cube
 * newer than that index, converts its sc file into a temporary ENVI raw file and emits one
 * callback per frame read from it. Four reference measurements build a reflectance converter that
 * the ENVI converter uses on later conversions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using zalnetia;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Settings;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Extensions;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;

using Camera = Jallavia.Hardware.Device.Devices.Cameras.Camera;

namespace Jallavia.Hardware.ZalneTia;

/// <summary>
/// Camera driver for a Telops FTIR hyperspectral camera through the ZalneTia library. Each capture
/// produces a data cube whose spectra become the image height and whose preview width becomes the
/// image width.
/// </summary>
public class ZalneTiaTelopsCamera : Camera
{
    /// <summary>
    /// Represents the references target name. This needs to be the same as the reflectivity target name as it is saved to file. 
    /// Unfortunately ZalneTia pre-fix cannot be greater than 10 characters on linux versions.
    /// </summary>
    public enum ReferenceTarget
    {
        /// <summary>
        /// The four values match the Reflectivity1 to Reflectivity4 arguments in this order, and
        /// target.ToString() becomes part of the file prefix when a reference is captured.
        /// </summary>
        High1, High2, Low1, Low2,
    }

    /// <summary>
    /// Native camera handle found in Initialize; nearly every member dereferences it, so Initialize
    /// must succeed before anything else is called.
    /// </summary>
    private FTIRCamera _camera;
    /// <summary>
    /// Index of the next data cube to read. PreCaptureFrames sets it to the cube count present when
    /// recording starts, so CaptureFrame only reads cubes produced afterwards; CaptureFrame
    /// advances it by one per cube it consumes, including skipped ones.
    /// </summary>
    private uint _dataCubeIndex;
    /// <summary>
    /// Converts sc cube files into ENVI raw files; once UpdateReflectanceMatrix has run, it also
    /// applies the reflectance converter.
    /// </summary>
    private ConvertFTIRtoENVI _converter;
    private ZalneTiaLoggerCallback _zalnetiaLoggerCallback;
    private FTIRReflectanceConverter _reflectanceConverter;
    /// <summary>
    /// Placeholder until SetInitialValues replaces it with the length of the spectral calibration
    /// array.
    /// </summary>
    private int _imageHeight = 255;
    /// <summary>
    /// Semicolon-joined wavelengths in invariant culture, filled from the spectral calibration, for
    /// example "7.5;7.6;7.7".
    /// </summary>
    private string _waveLengths = "";
    private string _deviceType;
    /// <summary>
    /// Starts as the shared class logger; Initialize swaps it for a logger whose name ends with the
    /// camera id, so entries from several cameras can be told apart.
    /// </summary>
    private NLog.Logger _logger = Logger;
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// sc file path per reference target. It is filled from the Reflectivity arguments or by
    /// GetAndUpdateReferences, and UpdateReflectanceMatrix reads all four keys.
    /// </summary>
    private readonly Dictionary<ReferenceTarget, string> _referenceTargetFiles = new();
    private float _maxSignal = 1f;
    /// <summary>
    /// sc path of the last converted cube, returned by GetPostSnapShotCaptureFile; PreCaptureFrames
    /// resets it to empty.
    /// </summary>
    private string _snapShotScFilePath = "";

    public ZalneTiaTelopsCamera(IRuntime runtime) : base(runtime)
    {
    }

    public override void OpenShutter()
    {
        // CaptureFrame checks this state. Only Closed and Reference make it emit synthetic frames,
        // so Capturing lets real measurements run.
        CameraState = StateType.Capturing;
    }

    public override void CloseShutter()
    {
        CameraState = StateType.Closed;
    }

    public StateType CameraState { get; set; }

    /// <summary>
    /// Get available
    /// </summary>
    /// <exception cref="CodedException"></exception>
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
    {
        // Without a settings file there is no configuration to load, so no devices are reported.
        if (!arguments.Contains("settingsFile"))
        {
            return [];
        }

        var list = new List<CameraTypeItem>();

        var configurationFilePath = arguments.GetValueOrThrowException("settingsFile");
        // The holder hands out one manager per configuration path. Cameras detected on an earlier
        // call, here or in Initialize, are reused instead of being detected again.
        var cameraManager = FTIRCameraManagerHolder.Instance.GetCameraManager(configurationFilePath);

        // Reading the config and detecting cameras happens only while the manager knows no
        // cameras. Both failures only log a warning, so the result may simply be an empty array.
        if (cameraManager.getCameraCount() == 0)
        {
            if (!cameraManager.readCameraConfigFile(configurationFilePath))
            {
                Logger.Warn("Failed to read camera config");
            }

            if (!cameraManager.detectCameras())
            {
                Logger.Warn("Failed to detect cameras");
            }
        }

        for (uint i = 0; i < cameraManager.getCameraCount(); ++i)
        {
            // Each entry carries the camera id, which Initialize later matches against the
            // CameraType argument.
            list.Add(new CameraTypeItem(cameraManager.getCameraByIndex(i).getId()));
        }

        return list.ToArray();
    }

    public override required string SerialNo { get; set; }
    public override int? DataIgnoreValue { get; set;} = 1000;
    /// <summary>
    /// Width and line count come from the preview dimensions, while height comes from the number of
    /// spectral bands.
    /// </summary>
    public override int ImageWidth => (int)_camera.getPreviewWidth();
    public override int ImageHeight => _imageHeight;
    /// <summary>
    /// A single reference frame is enough, because CaptureFrame emits exactly one synthetic frame
    /// while in Closed or Reference state.
    /// </summary>
    public override int? DarkReferenceFrameCountOverride => 1;
    public override int? WhiteReferenceFrameCountOverride => 1;
    public override int ImageLines => (int)_camera.getPreviewHeight();
    public override bool HasReference => false;
    public override CameraCaptureType Type => CameraCaptureType.TelopsS;
    public override string Wavelengths => _waveLengths;
    protected override Time DefaultTimeOut => Time.ThirtySeconds;

    /// <summary>
    /// Runs a native call and turns any return code other than FTIR_OK into a CodedException that
    /// names the code and its numeric value. The ZalneTiaHelper.ExecuteAndLog calls elsewhere do
    /// not throw.
    /// </summary>
    private void ExecuteAndThrow(Func<ReturnCode> cameraAction, string errorMessage)
    {
        var rt = cameraAction.Invoke();
        if (rt != ReturnCode.FTIR_OK)
        {
            throw new CodedException(CodedMessage.ZalneTiaTelopsError,
                $"{errorMessage}. {cameraAction} [ID: {GetCameraType}] returned {rt} ({(int)rt}).");
        }
    }

    public override void PostCaptureFrames()
    {
        ZalneTiaHelper.ExecuteAndLog(_camera.stopRecording);
        // Polls every 200 ms for up to 15 s until the cube count has reached the index
        // CaptureFrame stopped at. A timeout only logs, and the cubes are cleared regardless.
        if (!ThreadUtil.AwaitAndReturn(() => _camera.getDatacubeCount() >= _dataCubeIndex,
                new Time.MilliSeconds(200), Time.FifteenSeconds)
            )
        {
            _logger.Warn("Failed to wait for capture complete");
        }

        ZalneTiaHelper.ExecuteAndLog(_camera.clearDatacubes);
    }

    public override void OnTakeWhiteReference()
    {
        CameraState = StateType.Reference;
    }

    public override void OnWhiteReferenceTaken()
    {
        CameraState = StateType.Capturing;
    }

    public override void WaitUntilIgnoredFrames()
    {
    }

    public override void PreCaptureFrames()
    {
        // While calibration is running, recording is not started and _dataCubeIndex keeps its old
        // value, so a following CaptureFrame waits on stale counts.
        if (_camera.getState() == State.FTIR_STATE_CALIBRATION_ONGOING)
        {
            _logger.Error("Camera calibration in progress");
            return;
        }

        ZalneTiaHelper.ExecuteAndLog(_camera.clearDatacubes);
        // Preview is started, one preview is fetched and disposed, and preview is stopped before
        // recording starts; ImageWidth and ImageLines read their values from the preview size.
        ZalneTiaHelper.ExecuteAndLog(_camera.startPreview);
        using var _ = _camera.getPreview();
        ZalneTiaHelper.ExecuteAndLog(_camera.stopPreview);
        ZalneTiaHelper.ExecuteAndLog(_camera.startRecording);
        // The baseline is taken right after recording starts, so cubes left over from before are
        // never read as this capture's data.
        _dataCubeIndex = _camera.getDatacubeCount();
        _snapShotScFilePath = "";
        FrameNumber = 1;
    }

    public override void PreCaptureWarmup(IBreezeProgress progress)
    {
        var status = _camera.getCalibrationStatus();
        // Both OK and NO_CALIBRATION count as nominal; any other status only logs a warning and
        // does not stop the capture.
        if (status != CalibrationStatus.FTIR_CALIBRATION_OK &&
            status != CalibrationStatus.FTIR_CALIBRATION_NO_CALIBRATION)
        {
            _logger.Warn("Camera calibration status not nominal: " + _camera.getCalibrationStatus());
        }

        // Polls once per second for up to 30 s until the camera is in spectrometer mode. The
        // progress token can end the wait early, and a timeout only logs.
        if (!ThreadUtil.AwaitAndReturn(
                () => _camera.getState() == State.FTIR_STATE_SPECTROMETER_MODE,
                new Time.Seconds(1),
                Time.ThirtySeconds,
                progress.Token))
        {
            _logger.Warn(
                "Failed to pre-capture warmup FTIR_STATE_SPECTROMETER_MODE");
        }
    }

    public override void CaptureFrame()
    {
        // Handle manual camera state overrides
        if (CameraState == StateType.Closed ||
            CameraState == StateType.Reference)
        {
            // The synthetic frame holds one float per pixel. For example, width 320 and height 255
            // give 81600 pixels and 326400 bytes; a new array is all zero, so Closed yields a dark
            // frame and Reference fills it with 1.0.
            uint numPixel = (uint)ImageWidth * (uint)ImageHeight;
            byte[] bytes =  new byte[numPixel * sizeof(float)];
            var dataBuffer = new DataBuffer(ref bytes);
            if (CameraState == StateType.Reference)
            {
                dataBuffer.Data.FillAsFloat(1);
            }

            OnFrameCallback.OnFrame(dataBuffer, PrecisionTime.UtcTicks, 1, 0, Temperature);
            return;
        }

        // Current motor, standing still and reference target not reached
        if (CurrentMotor?.IsPositionReached(this, Offset) == false)
        {
            return;
        }

        // The prefix names the next cube file. For example, measurement "scan", device type "X"
        // and _dataCubeIndex 4 give "scan_X_5". A null camera yields FTIR_OK so nothing is logged.
        ZalneTiaHelper.ExecuteAndLog(() =>
            _camera?.setPrefix(MeasurementName + "_" + _deviceType + "_" + (_dataCubeIndex + 1)) ??
            ReturnCode.FTIR_OK);

        ExecuteAndThrow(_camera.startMeasurement, "Failed to start measurement");
        _logger.Trace(
            $"CaptureFrame: waiting for data... current data cube count: {_camera.getDatacubeCount()} Index:{_dataCubeIndex}");

        // The one-minute token bounds the whole loop below, including any cubes that get skipped,
        // and not just a single wait.
        using var cancellationTokenSource = new CancellationTokenSource();
        cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(1));


        string scFilePath = "";
        bool logRawFallback = false;
        // Each pass consumes one cube. A cube whose sc file is missing is skipped and the loop
        // waits for the next one, so a failed cube costs another wait instead of ending the
        // capture.
        while (!cancellationTokenSource.Token.IsCancellationRequested)
        {
            // Await data
            if (!ThreadUtil.AwaitAndReturn(() => _camera.getDatacubeCount() > _dataCubeIndex,
                    new Time.MilliSeconds(100), new Time.Minutes(1), cancellationTokenSource.Token))
            {
                throw new CodedException(CodedMessage.ZalneTiaTelopsError,
                    "Failed to wait for data cube [ID: " + GetCameraType + "]");
            }

            // Get data cubes
            if (_camera.getDatacube(_dataCubeIndex++) is not { } data || string.IsNullOrEmpty(data))
            {
                throw new CodedException(CodedMessage.ZalneTiaTelopsError,
                    "Failed to get data cube paths [ID: " + GetCameraType + "]");
            }

            // Split into raw and sc
            var raw = data.Split(';')[0];
            scFilePath = data.Split(';')[1];

            // If sc path does not exist and raw path contains incomplete (assume the camera started and could not finish)
            if (!File.Exists(scFilePath) && Path.GetFileName(raw).Contains(".incomplete"))
            {
                _logger.Warn("Failed to find sc data cube, raw: " + raw);
                // Remembers that the camera left an incomplete raw file. If no sc file is ever
                // found, this turns the final error into the fatal one that asks for a camera
                // restart.
                logRawFallback = true;
                continue;
            }

            // Continue if and only if sc file exists
            if (File.Exists(scFilePath))
            {
                break;
            }
        }

        // Measurement is stopped on every path that reaches here, before the existence check
        // decides whether to throw.
        ZalneTiaHelper.ExecuteAndLog(_camera.stopMeasurement);

        if (!File.Exists(scFilePath))
        {
            if (logRawFallback)
            {
                throw new CodedException(CodedMessage.ZalneTiaTelopsFatalError,
                    "Failed to collect any data from camera\n\nA restart of the camera is REQUIRED [ID: " +
                    GetCameraType + "]");
            }

            throw new CodedException(CodedMessage.ZalneTiaTelopsError,
                "Failed to get sc data cube [ID: " + GetCameraType + "]");
        }

        // Temperature is read once before conversion, so every frame from this cube carries the
        // same value.
        var temp = Temperature;
        var tmpFile = Path.GetTempFileName();
        _converter.convertImage(scFilePath, tmpFile);
        _snapShotScFilePath = scFilePath;
        var telopsRawHeader = RawHeader.FindByRaw(tmpFile);
        // The converted header's ignore value replaces the default of 1000, so consumers see the
        // value that matches this file.
        DataIgnoreValue = telopsRawHeader.DataIgnoreValue;

        foreach (var frame in FrameIterator.ReadSingleFramesIterator(tmpFile, telopsRawHeader))
        {
            // FrameNumber continues from PreCaptureFrames' 1 across every cube of the capture, so
            // frame numbers stay unique within one capture.
            OnFrameCallback.OnFrame(frame.PixelLine.PixelData, PrecisionTime.UtcTicks, FrameNumber++, 0, temp);
        }

        // The temporary raw file and its header are removed once the frames are emitted; the
        // original sc file stays on disk for GetPostSnapShotCaptureFile.
        File.Delete(tmpFile);
        File.Delete(RawHeader.FindHeaderFileByRaw(tmpFile));

        _logger.Trace($"CaptureFrame: done. FrameNumber: {FrameNumber}");
        // Tells the motor that this position is done, which lets it move on to the next position.
        CurrentMotor?.SignalMovement();
    }


    public override string GetPostSnapShotCaptureFile() => _snapShotScFilePath;

    public override void Initialize(CommandArgs arguments)
    {
        _zalnetiaLoggerCallback = ZalneTiaLoggerCallback.GetLoggerCallback(null);

        // Both settingsFile and CameraType are mandatory and throw when missing. CameraType must
        // equal the id of one detected camera.
        var configurationFilePath = arguments.GetValueOrThrowException("settingsFile");
        var cameraManager = FTIRCameraManagerHolder.Instance.GetCameraManager(configurationFilePath);

        _deviceType = arguments.GetValueOrThrowException("CameraType");

        if (cameraManager.getCameraCount() == 0)
        {
            if (!cameraManager.readCameraConfigFile(configurationFilePath))
            {
                _logger.Warn("Failed to read camera config file");
            }

            if (!cameraManager.detectCameras())
            {
                _logger.Warn("Failed to detect cameras");
            }
        }

        for (uint i = 0; i < cameraManager.getCameraCount(); ++i)
        {
            if (cameraManager.getCameraByIndex(i).getId() == _deviceType)
            {
                _camera = cameraManager.getCameraByIndex(i);
                break;
            }
        }

        if (_camera is null)
        {
            throw new CodedException(CodedMessage.ZalneTiaTelopsError, "Failed to connect to camera: " + _deviceType);
        }

        // This comes after _camera is set because GetCameraType returns "NA" while the camera is
        // null; the id becomes a suffix of the logger name.
        _logger = LogManager.GetLogger($"{typeof(ZalneTiaTelopsCamera).Namespace}.{nameof(ZalneTiaTelopsCamera)}`{GetCameraType}");
        _maxSignal = arguments.GetValueFloat("MaxSignal", 1);

        SetInitialValues(arguments);
    }
    
    private void SetInitialValues(CommandArgs arguments)
    {
        // The set point is written only when it differs from the camera's value by more than 0.1.
        // For example, 189.95 against the default 190 is left alone, while 185 gets written.
        var distanceSetPoint = arguments.GetValueFloat("distanceSetPoint", 190);
        var currentDistanceSetPoint = 0.0;
        ZalneTiaHelper.ExecuteAndLog(() => _camera.getDistanceSetpoint(ref currentDistanceSetPoint));
        if (Math.Abs(distanceSetPoint - currentDistanceSetPoint) > 0.1f)
        {
            _logger.Info($"Setting distance set point: {distanceSetPoint:N}");
            ZalneTiaHelper.ExecuteAndLog(() => _camera.setDistanceSetpoint(distanceSetPoint));
        }

        ZalneTiaHelper.ExecuteAndLog(() => _camera.setKeepDistanceSetpoint(true));

        // Wait for camera to cool down for existing setups where camera has been hibernated. 
        var progress = arguments.ProgressManager;
        // Only a hibernating camera enters this wait. It leaves once the camera reports
        // spectrometer mode, with no timeout.
        if (_camera.getState() == State.FTIR_STATE_HIBERNATE)
        {
            var lastTemp = CelsiusToKelvin(Temperature);
            // Target temperature in kelvin is 75 for ids that contain LWIR and 95 for all others.
            // For example, a camera at 100 K with target 95 gives a progress maximum of 5 steps.
            var minimumTemp = _camera.getId().Contains("LWIR") ? 75f : 95f;
            var degreesLeft = lastTemp - minimumTemp;
            progress.SetMaximumAndReset((int)Math.Round(degreesLeft));
            progress.InfoText = $"Cooling... (current temperature {RtDataFormat.ToString(lastTemp, 2)} K, target {minimumTemp} K)";
            var signalledWaitingReady = false;
            while (_camera.getState() != State.FTIR_STATE_SPECTROMETER_MODE)
            {
                Thread.Sleep(TimeSpan.FromSeconds(2));
                var currentTemp = CelsiusToKelvin(Temperature);
                var steps = (int)Math.Round(lastTemp - currentTemp);
                // lastTemp is updated only when the change rounds to at least one whole degree, so
                // slow drift builds up until it counts as a step. Once the ready hint has been
                // shown, the loop just sleeps until spectrometer mode.
                if (steps == 0 || signalledWaitingReady)
                {
                    continue;
                }

                // If temperature is below minimum then we give hint to user that camera is starting and not cooling
                if (currentTemp < minimumTemp)
                {
                    signalledWaitingReady = true;
                    progress.SetIndeterminate(true);
                    progress.InfoText = "Waiting for Spectrometer to be ready";
                    continue;
                }

                lastTemp = currentTemp;
                progress.InfoText =
                    $"Cooling... (current temperature {RtDataFormat.ToString(lastTemp, 2)} K, target {minimumTemp} K)";
                progress.IncStep(steps);
            }
        }

        _logger.Debug("Temperature: " + CelsiusToKelvin(Temperature) + " K, current state: " + _camera.getState());

        // A calibration runs only when the status is neither OK nor NO_CALIBRATION, the same rule
        // PreCaptureWarmup uses for its warning.
        if (_camera.getCalibrationStatus() is not
            (CalibrationStatus.FTIR_CALIBRATION_OK or CalibrationStatus.FTIR_CALIBRATION_NO_CALIBRATION))
        {
            PerformCalibration(progress);
        }

        var calibrationArray = _camera.getFullSpectralCalibration();
        var pArray = new double[calibrationArray.size];
        calibrationArray.copyToDestination(pArray);
        // The number of calibrated wavelengths becomes ImageHeight. An empty calibration throws,
        // because frames could not be sized without it.
        if (pArray.Length > 0)
        {
            _imageHeight = pArray.Length;
            _waveLengths = string.Join(";", pArray.Select(wl => wl.ToString(CultureInfo.InvariantCulture)));
        }
        else
        {
            throw new CodedException(CodedMessage.ZalneTiaTelopsError,
                "Failed to get spectral calibration [ID: " + GetCameraType + "]");
        }

        // The converter has to exist before capture, because CaptureFrame calls it for every cube.
        SetConverter(arguments);
    }

    private void SetConverter(CommandArgs args)
    {
        _converter = new ConvertFTIRtoENVI();
        // Get reflectance target files by name and add if exist
        var r1 = args.GetValue("Reflectivity1");
        if (r1 is { Length: > 0 })
        {
            _referenceTargetFiles[ReferenceTarget.High1] = r1;
        }

        var r2 = args.GetValue("Reflectivity2");
        if (r2 is { Length: > 0 })
        {
            _referenceTargetFiles[ReferenceTarget.High2] = r2;
        }

        var r3 = args.GetValue("Reflectivity3");
        if (r3 is { Length: > 0 })
        {
            _referenceTargetFiles[ReferenceTarget.Low1] = r3;
        }

        var r4 = args.GetValue("Reflectivity4");
        if (r4 is { Length: > 0 })
        {
            _referenceTargetFiles[ReferenceTarget.Low2] = r4;
        }

        // The reflectance matrix is built only when all four targets have files; otherwise
        // conversion runs without a reflectance converter until GetAndUpdateReferences supplies
        // Low2.
        if (Enum.GetValues<ReferenceTarget>().All(_referenceTargetFiles.ContainsKey))
        {
            UpdateReflectanceMatrix();
        }
        else
        {
            _logger.Warn("Reflectivity values are not all set");
        }
    }

    /// <summary>
    /// Temperature returns Celsius and the cooling targets are in kelvin, so every comparison goes
    /// through this conversion.
    /// </summary>
    private static float CelsiusToKelvin(float celsius) => celsius + 273.15f;

    public override string TelopsCameraCalibrationStatus
    {
        get
        {
            if (GetCameraType.Contains("MWIR"))
            {
                return "FTIR_CALIBRATION_NA";
            }

            // For ids without MWIR, the native status enum is reported as text.
            return (_camera?.getCalibrationStatus() ?? 0).ToString();
        }
    }

    public override List<CameraRuntimeEvent> RuntimeEventsToMonitorAndPublish => [CameraRuntimeEvent.MeasurementEnds, CameraRuntimeEvent.CalibrationCompleted];

    public void PerformCalibration(IBreezeProgress progress)
    {
        _logger.Debug("Start calibration - calibration state: " + _camera.getCalibrationStatus());

        // Linked to both progress.Token and our own cts in order to hard-cancel even after backend calibration completed. 
        // The TelopsCalibrationConfiguration.h file needs to identify the names! If changed here they need to be changed in there. 
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(progress.Token);
        var cancellationToken = cts.Token;

        var stopwatch = Stopwatch.StartNew();

        ZalneTiaHelper.ExecuteAndLog(_camera.clearDatacubes);
        ZalneTiaHelper.ExecuteAndLog(_camera.stopRecording);
        // Calibration cubes are prefixed with the camera id, and the file-sorting loop at the end
        // works on these cubes.
        ZalneTiaHelper.ExecuteAndLog(() => _camera.setPrefix(GetCameraType));

        var startResult = ZalneTiaHelper.ExecuteAndLog(_camera.startCalibration);
        Task? updateTask = null;
        // When calibration cannot start, this only waits up to one minute for spectrometer mode
        // and returns. No event is published and no cubes are sorted.
        if (startResult is not ReturnCode.FTIR_OK)
        {
            progress.InfoText = "Error in calibration waiting for Spectrometer to be ready - error: " + startResult;
            progress.SetIndeterminate();
            if (!ThreadUtil.AwaitAndReturn(
                    () => _camera.getState() == State.FTIR_STATE_SPECTROMETER_MODE,
                    new Time.Seconds(1),
                    new Time.Minutes(1),
                    cancellationToken))
            {
                throw new CodedException(CodedMessage.ZalneTiaTelopsError,
                    "Failed to calibrate and failed to receive FTIR_STATE_SPECTROMETER_MODE");
            }

            return;
        }

        progress.InfoText = "Waiting for calibration to start";
        _logger.Debug("Waiting for calibration to start");
        // If the ongoing state is not seen within 5 s, no progress task is started, but the
        // five-minute completion wait below still runs.
        if (!ThreadUtil.AwaitAndReturn(
                () => _camera.getState() == State.FTIR_STATE_CALIBRATION_ONGOING,
                new Time.MilliSeconds(500),
                Time.FiveSeconds))
        {
            _logger.Warn($"Failed wait for camera calibration state - {_camera.getState()}");
        }
        else
        {
            //If calibration starts we count the number of cubes so we know how many steps to take in progress bar. 
            _logger.Info("Calibration started");
            var dataCubeCount = _camera.getDatacubeCount();
            // whenToResetProgress records where the cube count stood when calibration began, so
            // the progress reset below is aligned to that starting count.
            var whenToResetProgress = dataCubeCount % 8; // 8 is hard coded in the ZalneTia CameraCalibration map
            var cubeIndex = 1;
            var typeOfbb = "hot (1 out of 2)";
            progress.InfoText = "Calibrating: " + _deviceType + " - capturing 1 out of 9 " + typeOfbb + " background measurements";
            // Two sets of 9 background cubes give a group maximum of 18. The step bar holds one
            // set of 9 and is reset for the second set.
            progress.SetGroupMaximumAndReset(18);
            progress.SetMaximumAndReset(9);
            updateTask = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
                try
                {
                    while (await timer.WaitForNextTickAsync(cancellationToken))
                    {
                        // Polls once per second. Several new cubes within one tick still advance
                        // the bars by a single step, because only the latest count is taken.
                        if (_camera.getDatacubeCount() > dataCubeCount)
                        {
                            dataCubeCount = _camera.getDatacubeCount();
                            // The reset fires when the new count, modulo 9, lands back on the
                            // starting remainder. For example, starting from 0, the ninth new cube
                            // resets the step bar and relabels the progress as the cold set.
                            if (dataCubeCount % 9 == whenToResetProgress) //HardCoded in camera calibration map
                            {
                                progress.SetMaximumAndReset(9);
                                cubeIndex = 1;
                                typeOfbb = "cold (2 out of 2)";
                            }
                            progress.IncStepGroup();
                            await Task.Delay(TimeSpan.FromMilliseconds(200), cancellationToken);
                            progress.IncStep();
                            progress.InfoText = "Calibrating: " + _deviceType + " - capturing " + ++cubeIndex + " out of 9 " + typeOfbb + " background measurements";
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Ignore 
                }
            }, cancellationToken);
        }

        // Wait for calibration to be completed
        if (!ThreadUtil.AwaitAndReturn(
                predicate: () => _camera.getState() == State.FTIR_STATE_SPECTROMETER_MODE,
                checkInterval: new Time.Seconds(1),
                timeOut: new Time.Minutes(5),
                cancellationToken: cancellationToken))
        {
            _logger.Warn("Failed to wait for FTIR_STATE_SPECTROMETER_MODE after calibration");
            if (cancellationToken.IsCancellationRequested)
            {
                cts.Cancel();
                _logger.Debug("Progress aborted, stop calibration");
                progress.InfoText = "Aborting calibration";
                progress.SetIndeterminate();
                ZalneTiaHelper.ExecuteAndLog(_camera.stopCalibration, "Failed to stop calibration");
                if (!ThreadUtil.AwaitAndReturn(
                        () => _camera.getState() == State.FTIR_STATE_SPECTROMETER_MODE,
                        new Time.Seconds(1),
                        new Time.Seconds(10)
                    )
                   )
                {
                    _logger.Warn("Failed to return to FTIR_STATE_SPECTROMETER_MODE within timeout");
                }
            }
        }
        else
        {
            ZalneTiaHelper.ExecuteAndLog(_camera.stopCalibration, "Failed to stop calibration");
        }

        // Stops the progress task on every path that reaches here, then gives it one second to
        // finish before publishing the completion event.
        cts.Cancel();
        if (updateTask?.Wait(TimeSpan.FromSeconds(1)) == false)
        {
            _logger.Warn("Failed to wait for update progress task");
        }

        // Subscribers receive the calibration status after this run, whether it completed, was
        // aborted or timed out.
        PublishEvent(CameraRuntimeEvent.CalibrationCompleted, _camera.getCalibrationStatus().ToString());

        stopwatch.Stop();
        _logger.Debug(
            $"Calibration completed in {stopwatch.Elapsed.Minutes} min {stopwatch.Elapsed.Seconds} s - number of cubes: {_camera.getDatacubeCount()}");

        // Delete all the raw files and move the ZalneTia telops calibration files to the calibration dir created by us. 
        WorkspacePath dir = new WorkspacePath(Runtime.WorkspacePath);
        // Each cube's raw file is deleted unless its name contains "averaged". Averaged files are
        // moved into the workspace calibration directory, which is created the first time it is
        // needed.
        for (uint i = 0; i < _camera.getDatacubeCount(); ++i)
        {
            var split = _camera.getDatacube(i).Split(';');
            var rawFile = split[0];
            var scFile = split[1];

            if (File.Exists(rawFile) && !rawFile.Contains("averaged"))
            {
                _logger.Trace("Delete raw file: " + rawFile);
                File.Delete(rawFile);
            }
            else
            {
                if (!Directory.Exists(dir.TelopsCalibrationPath))
                {
                    Directory.CreateDirectory(dir.TelopsCalibrationPath);
                }

                var newFileName = Path.Combine(dir.TelopsCalibrationPath, Path.GetFileName(rawFile));
                _logger.Debug("Move calibration file to " + newFileName);
                File.Move(rawFile, newFileName);
            }
        }

        // Clearing the list afterwards keeps calibration cubes out of later _dataCubeIndex
        // baselines.
        ZalneTiaHelper.ExecuteAndLog(_camera.clearDatacubes);
    }

    public override float MaxSignal => _maxSignal;

    public override float Temperature
    {
        get
        {
            double temperature = 0;
            // A failed read throws instead of returning 0, so callers such as CaptureFrame stop on
            // a camera error.
            ExecuteAndThrow(() => _camera.getTemperature(ref temperature), "Error getting temperature");
            return (float)temperature;
        }
    }

    public override DataSize DataSize => DataSize.Float;

    public override Interleave Interleave => Interleave.BIP;

    public override string GetName => "ZalneTia Telops";

    public override string GetCameraType => _camera?.getId() ?? "NA";

    public override bool Shutter => true;

    public override float IntegrationTime
    {
        get
        {
            // Returns 0 while automatic integration time is on. Because the setter treats 0 or
            // less as automatic, writing back a value that was read restores the same mode.
            var ait = false;
            _camera.getUseAutomaticIntegrationTime(ref ait);
            if (ait)
            {
                return 0;
            }

            double integrationTime = 0;
            ExecuteAndThrow(() => _camera.getIntegrationTime(ref integrationTime), "Error getting integration time");
            return (float)integrationTime;
        }
        set
        {
            if (value <= 0)
            {
                _logger.Debug("Setting automatic integration time");
                _camera.setUseAutomaticIntegrationTime(true);
            }
            else
            {
                _camera.setUseAutomaticIntegrationTime(false);
                ExecuteAndThrow(() => _camera.setIntegrationTime(value),  "Error setting integration time");
            }
        }
    }

    /// <summary>
    /// Low2 will update the reflectance matrix
    /// </summary>
    public string GetAndUpdateReferences(ReferenceTarget target, CancellationToken token)
    {
        _logger.Debug("Set reference target: " + target);

        if (target == ReferenceTarget.High1)
        {
            _referenceTargetFiles.Clear();
        }

        // ZalneTia tells us we should disable integration time when capturing references. 
        var currentIntegrationTime = IntegrationTime;
        ZalneTiaHelper.ExecuteAndLog(() => 
                _camera.setUseAutomaticIntegrationTime(true),
        "setUseAutomaticIntegrationTime(true)");

        // PreCaptureFrames clears the data cubes, so cube 0 awaited below is this reference's
        // measurement.
        PreCaptureFrames();
        
        ZalneTiaHelper.ExecuteAndLog(() =>
            _camera?.setPrefix(_deviceType + "_" + target.ToString()) ?? ReturnCode.FTIR_OK);
        ExecuteAndThrow(_camera.startMeasurement, "Error starting measurement");
        try
        {
            // Half a second when using long integration time can sometimes cause a freeze
            var success = ThreadUtil.AwaitAndReturn(() => _camera.getDatacubeCount() != 0,
                new Time.MilliSeconds(1000), new Time.Minutes(2), token);
            if (!success)
            {
                throw new CodedException(CodedMessage.ZalneTiaTelopsError,
                    "No data cubes found within timeout for RefTarget: " + target + " [ID: " + GetCameraType + "]");
            }

            ExecuteAndThrow(_camera.stopMeasurement, "Error stopping measurement");

            var first = _camera.getDatacube(0);
            // The sc path, the second field of "raw;sc", is stored for this target and also
            // returned to the caller.
            var referenceFile = _referenceTargetFiles[target] = first.Split(";")[1];

            if (target == ReferenceTarget.Low2)
            {
                UpdateReflectanceMatrix();
            }

            return referenceFile;
        }
        finally
        {
            // Runs even when the wait throws, so recording stops, the cubes are cleared and the
            // integration time is restored on every path.
            PostCaptureFrames();
            ZalneTiaHelper.ExecuteAndLog(() =>
                    _camera.setUseAutomaticIntegrationTime(false),
                "setUseAutomaticIntegrationTime(false)");
            IntegrationTime = currentIntegrationTime;
        }
    }

    /// <summary>
    /// This function depends on all references being set 
    /// </summary>
    private void UpdateReflectanceMatrix()
    {
        _logger.Debug("Update reflectance matrix");
        using AverageFTIRtoMatrix calculator = new AverageFTIRtoMatrix();
        // The two high-reflectance files are averaged into one matrix, and the two low ones into
        // another. A failed average only logs a warning, and its matrix is still used.
        calculator.addFile(_referenceTargetFiles[ReferenceTarget.High1]);
        calculator.addFile(_referenceTargetFiles[ReferenceTarget.High2]);
        if (!calculator.calculateAverage())
        {
            _logger.Warn("Failed to calculate average high");
        }

        // The converter is rebuilt on every update and the previous one is disposed first, so only
        // the latest references are applied.
        _reflectanceConverter?.Dispose();
        _reflectanceConverter = new FTIRReflectanceConverter();
        _reflectanceConverter.setHighReflectivityMeasurement(calculator.getAverageMatrix());

        calculator.clear();

        calculator.addFile(_referenceTargetFiles[ReferenceTarget.Low1]);
        calculator.addFile(_referenceTargetFiles[ReferenceTarget.Low2]);
        if (!calculator.calculateAverage())
        {
            _logger.Warn("Failed to calculate average low");
        }

        _reflectanceConverter.setLowReflectivityMeasurement(calculator.getAverageMatrix());
        // From here on, every convertImage call in CaptureFrame uses this reflectance converter.
        _converter.setReflectanceConverter(_reflectanceConverter);
    }

    public override float FrameRate { get; set; }

    protected override void Dispose(bool disposing)
    {
        // The base class is disposed first, then the native handles; each handle is null-checked
        // because Initialize or SetConverter may not have created it.
        base.Dispose(disposing);
        _camera?.Dispose();
        _converter?.Dispose();
        _reflectanceConverter?.Dispose();
        _zalnetiaLoggerCallback?.Dispose();
    }
}
