/*
 * Drives a motorised scanner table that carries a sample past several cameras, and runs a
 * different capture sequence for each group of sensors. Initialize reads the sensor locations and
 * step lengths, maps each sensor to its camera id, and picks up the first external shutter. Scan
 * runs ExecuteSequence: Sony, LWIR and MWIR use step-and-stare at fixed stops, then SWIR, VNIR and
 * the profiler capture during one constant-speed sweep. At each stop, StepAndStare sets
 * _isInSnapShotPosition and sends an event, and cameras see the flag through IsPositionReached; it
 * waits for SignalMovement before moving on. Every Move is bound to the running scan's token and a
 * timeout, and the captured file paths come back as a JSON map.
 */
using System.Collections.Generic;
using System.Text.Json;
using zalnetia;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Extensions;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using static Jallavia.Hardware.Device.Devices.Motors.MotorDriver;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.ZalneTia;
using Time = Jallavia.Hardware.Device.Util.Time;
using Camera = Jallavia.Hardware.Device.Devices.Cameras.Camera;

namespace Jallavia.Hardware.ZalneTia;

public class ZalneTiaCoreScannerTableMotor : ZalneTiaMotorDriverBase.ZalneTiaStepperTableMotor
{
    /// <summary>
    /// Cancelled in Dispose to end the background shutter-state monitor.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Sensors named in activeDevices, minus any whose camera id in cameraIdsInOrder is negative.
    /// </summary>
    private readonly HashSet<Sensor> _activeSensors = [];
    /// <summary>
    /// Filled by position from cameraIdsInOrder; a negative id marks a sensor as not connected.
    /// </summary>
    private readonly Dictionary<Sensor, int> _sensorToId = [];
    /// <summary>
    /// Reverse lookup for IsPositionReached; it holds only connected cameras, so looking up an id
    /// that is not here throws KeyNotFoundException.
    /// </summary>
    private Dictionary<int, Sensor> _idToSensorType = [];
    public const bool UseMockShutter = false;
    /// <summary>
    /// Replaces the requested speed for every leg of a move that ends at or starts from a negative
    /// position.
    /// </summary>
    private const float speedAtNegativePosition = 20f;
    /// <summary>
    /// Absolute table positions where each sensor group captures.
    /// </summary>
    private float _rgbLocation, _lwirLocation, _mwirLocation, _lineScannersLocation, _profileLocation;
    /// <summary>
    /// Distance between step-and-stare stops for each area camera.
    /// </summary>
    private float _lwirMoveBetweenCapture, _mwirMoveBetweenCapture, _sonyMoveBetweenCapture;
    private bool _disableHoming, _useMechanicalShutter;
    private IExternalShutter? _externalShutter;
    /// <summary>
    /// Set only while Scan runs, so Move can link each motor move to that scan's cancellation.
    /// </summary>
    private CancellationToken? _scanToken;
    /// <summary>
    /// Created in Initialize. StepAndStare resets it before each stop and waits on it, and
    /// SignalMovement sets it, so both depend on Initialize having run.
    /// </summary>
    private ManualResetEventSlim _requestMovement = null!;
    /// <summary>
    /// Written by StepAndStare and SignalMovement and read through IsPositionReached; volatile so a
    /// read sees the latest write from another thread.
    /// </summary>
    private volatile bool _isInSnapShotPosition;
    /// <summary>
    /// The declaration order here does not decide id mapping; Initialize uses its own positional
    /// list.
    /// </summary>
    private enum Sensor { Sony, LWIR, MWIR, SWIR, VNIR, Profile }

    public override string GetName()
    {
        return "ZalneTia Core Scanner Table";
    }

    public override void Initialize(CommandArgs arguments)
    {
        _rgbLocation = arguments.GetValueFloat("rgbLocation");
        _sonyMoveBetweenCapture = arguments.GetValueFloat("rgbLength", 400);
        _lwirLocation = arguments.GetValueFloat("lwirLocation");
        _lwirMoveBetweenCapture = arguments.GetValueFloat("lwirLength", 30);
        _mwirLocation = arguments.GetValueFloat("mwirLocation");
        _mwirMoveBetweenCapture = arguments.GetValueFloat("mwirLength", 30);
        _lineScannersLocation = arguments.GetValueFloat("lineScannersLocation");
        _profileLocation = arguments.GetValueFloat("profilerLocation");
        _disableHoming = arguments.GetValueBool("isHomingDisabled");
        _useMechanicalShutter = arguments.GetValueBool("useMechanicalShutter");
        _mechanicalShutterDefaultOpen = arguments.GetValueBool("mechanicalShutterDefaultOpen");

        // Initialize active sensors
        var activeDevicesValue = arguments.GetValue("activeDevices");
        // Cleared so a repeated Initialize does not keep sensors from an earlier configuration.
        _activeSensors.Clear();
        if (!string.IsNullOrEmpty(activeDevicesValue))
        {
            // Each semicolon-separated name must match a Sensor member exactly, or Enum.Parse
            // throws.
            foreach (var sensor in activeDevicesValue.Split(';'))
            {
                _activeSensors.Add(Enum.Parse<Sensor>(sensor));
            }
        }

        // Initialize sensor to device ID mapping
        var deviceIds = arguments.GetValue("cameraIdsInOrder").Split(';');
        // Id i belongs to allSensors[i]. For example, "3;-1;5" gives Sony 3, Profile -1 (dropped
        // from active sensors) and LWIR 5, and leaves MWIR, VNIR and SWIR unmapped; more than six
        // ids throws ArgumentOutOfRangeException.
        var allSensors = new List<Sensor> { Sensor.Sony, Sensor.Profile, Sensor.LWIR, Sensor.MWIR, Sensor.VNIR, Sensor.SWIR };
        for (var i = 0; i < deviceIds.Length; i++)
        {
            var sensor = allSensors[i];
            _sensorToId[sensor] = int.Parse(deviceIds[i]);
            if (_sensorToId[sensor] < 0)
            {
                Logger.Warn($"Camera {sensor} is not connected - removing from active sensors");
                // remove from active sensors
                _activeSensors.Remove(sensor);
            }
        }

        // get reverse mapping
        _idToSensorType = _sensorToId
            .Where(kv => kv.Value >= 0)
            .ToDictionary(kv => kv.Value, kv => kv.Key);

        Logger.Debug(string.Join(",", _sensorToId.Select(kv => $"{kv.Key}: {kv.Value}")));

        base.Initialize(arguments);
        // Only the first shutter reported by StageManager is used, however many exist.
        var count = StageManager.getExternalShutterCount();
        if (count > 0)
        {
            var es = StageManager.getExternalShutterByIndex(0);
            _externalShutter = new ExternalShutterWrapper(es);
            var status = _externalShutter.GetStatus();
            Logger.Debug("Using external shutter, count: " + count + " status: " + status);
            // Puts the shutter in its resting state, the same state Scan restores in its finally
            // block.
            if (_useMechanicalShutter)
            {
                ToggleExternalShutter(_mechanicalShutterDefaultOpen);
            }
        }

        // Fire-and-forget; the monitor runs until Dispose cancels _cts.
        if (_externalShutter != null)
            Task.Run(() => MonitorShutterStateAsync(_cts.Token));

        _requestMovement = new ManualResetEventSlim(false);
    }
    
    /// <summary>
    /// Clears the snapshot flag first, so IsPositionReached returns false for Sony, LWIR and MWIR
    /// once movement is requested, then releases the wait in StepAndStare.
    /// </summary>
    public override void SignalMovement()
    {
        Logger.Trace("Movement requested");
        _isInSnapShotPosition = false;
        _requestMovement.Set();
    }
    
    /// <summary>
    /// Announces the sensor's camera id on the event bus as MotorPositionReached; TryWrite returns
    /// false and writes nothing if the channel cannot take the item.
    /// </summary>
    private void SendEventCameraStarted(Sensor sensor)
    {
        var id = _sensorToId[sensor];
        EventBusChannel.Writer.TryWrite(new EventData("MotorPositionReached", id.ToString()));
    }

    /// <summary>
    /// Area cameras follow the snapshot flag, and line scanners count as ready once Position
    /// reaches _lineScannersLocation; the id lookup runs before the switch, so the base fallback is
    /// reached only for connected cameras.
    /// </summary>
    public override bool IsPositionReached(Camera camera, float startPosition)
    {
        var cameraId = camera.CameraId;
        return _idToSensorType[cameraId]
            switch
            {
                Sensor.Profile => true, // until I can coordinate to move with the profiler this has to be true
                Sensor.Sony or Sensor.LWIR or Sensor.MWIR => _isInSnapShotPosition,
                Sensor.SWIR or Sensor.VNIR => Position >= _lineScannersLocation,
                _ => base.IsPositionReached(camera, startPosition)
            };
    }

    /// <summary>
    /// Configured resting shutter state, applied after Initialize and again after every scan.
    /// </summary>
    private bool _mechanicalShutterDefaultOpen;

    /// <summary>
    ///  this might not be a good idea - the events scanmanager after me might miss events
    /// </summary>
    
    private async Task MonitorShutterStateAsync(CancellationToken token)
    {
        ShutterStatus? lastKnownState = ExternalShutterState;
        if (lastKnownState.HasValue)
        {
            var status = lastKnownState.Value;
            EventBusChannel.Writer.TryWrite(new EventData("ShutterStateChanged", status.ToString()));
        }
        while (!token.IsCancellationRequested)
        {
            // A null status is skipped and does not replace lastKnownState, so the next non-null
            // state is compared with the last real one.
            if (ExternalShutterState is { } state && state != lastKnownState)
            {
                lastKnownState = state;
                EventBusChannel.Writer.TryWrite(new EventData("ShutterStateChanged", state.ToString()));
            }
            await Task.Delay(500, token);
        }
    }

    public override Time DefaultScanTimeOut => new Time.Minutes(10);

    /// <summary>
    /// State becomes Finished on success and Cancelled on OperationCanceledException; any other
    /// exception propagates with State set to Error, which is the initial value of resultScanState.
    /// </summary>
    public override string Scan(ScanDto scanDto)
    {
        State = ScanState.Scanning;
        var token = scanDto.Progress.Token;
        if (token.IsCancellationRequested)
            return string.Empty;
        // Stored before the try so every Move inside the sequence can see it; the finally block
        // clears it again.
        _scanToken = token;

        ScanState resultScanState = ScanState.Error;
        try
        {
            var result = ExecuteSequence(scanDto);
            resultScanState = ScanState.Finished;
            return result;
        }
        catch (OperationCanceledException)
        {
            Logger.Debug("Cancellation requested");
            resultScanState = ScanState.Cancelled;
            return string.Empty;
        }
        finally
        {
            _scanToken = null;
            State = resultScanState;
            if (_useMechanicalShutter)
            {
                ToggleExternalShutter(_mechanicalShutterDefaultOpen);
            }
        }
    }

    /// <summary>
    /// Area cameras run before line scanners, and both add to the same returnMap; onScanFinished is
    /// called even when nothing was captured, and an empty map gives an empty string rather than
    /// "{}".
    /// </summary>
    private string ExecuteSequence(ScanDto scanDto)
    {
        var cmdMode = scanDto.Mode;
        var progress = scanDto.Progress;
        var cameraIds = scanDto.CameraIds;
        var onScanFinished = scanDto.OnScanFinished;
        
        // The mismatch only produces warnings; the scan goes ahead with the active sensors that
        // are connected.
        if (_sensorToId.Values.Count(id => id != -1) != _activeSensors.Count)
        {
            Logger.Warn("Number of active sensors does not match number of connected cameras");
            Logger.Warn("Active sensors: " + string.Join(",", _activeSensors));
            Logger.Warn("Connected sensors: " + string.Join(",", _sensorToId.Where(kv => kv.Value != -1).Select(kv => kv.Key)));
            Logger.Warn("Did you mean to set active devices to include all connected cameras?");
        }
        
        var cancellationToken = progress.Token;
        var returnMap = new Dictionary<string, string>();
        // Each ShouldActiveSensor call also throws if the scan was cancelled, so cancellation is
        // noticed before either group starts.
        if (ShouldActiveSensor(Sensor.Sony, cmdMode, cameraIds, cancellationToken) ||
            ShouldActiveSensor(Sensor.LWIR, cmdMode, cameraIds, cancellationToken) ||
            ShouldActiveSensor(Sensor.MWIR, cmdMode, cameraIds, cancellationToken))
        {
            ActivateStepAndStareSensors(scanDto, returnMap);
        }

        if (ShouldActiveSensor(Sensor.SWIR, cmdMode, cameraIds, cancellationToken) ||
            ShouldActiveSensor(Sensor.VNIR, cmdMode, cameraIds, cancellationToken)||
            ShouldActiveSensor(Sensor.Profile, cmdMode, cameraIds, cancellationToken))
        {
            ActivateLineScanners(scanDto, returnMap);
        }

        onScanFinished();
        if (returnMap.Count == 0)
        {
            return string.Empty; // no picture taken
        }
        return JsonSerializer.Serialize(returnMap);
    }

    private void ActivateStepAndStareSensors(ScanDto scanDto, Dictionary<string, string> returnMap)
    {
        // Positional deconstruction of ScanDto: each slot matches a member by its place in the
        // list, so a change to ScanDto's Deconstruct order changes what these variables hold.
        var (
            cmdMode,
            _,
            _,
            _,
            _,
            movementSpeed,
            _,
            _,
            _,
            movementTimeout,
            cameraIds,
            cameraDispatcher,
            startCamera,
            progress,
            frameCounts,
            _
        ) = scanDto;

        var cancellationToken = progress.Token;
        var shouldActivateLWIR = ShouldActiveSensor(Sensor.LWIR, cmdMode, cameraIds, cancellationToken);
        var shouldActivateMWIR = ShouldActiveSensor(Sensor.MWIR, cmdMode, cameraIds, cancellationToken);

        // increased performance by starting the rgb first, move a full stroke
        if (ShouldActiveSensor(Sensor.Sony, cmdMode, cameraIds, cancellationToken))
        {
            SendEventCameraStarted(Sensor.Sony);
            var frameCount = frameCounts.GetElementOrZero(_sensorToId[Sensor.Sony]);
            var sonyCamera = cameraDispatcher.GetCamera(_sensorToId[Sensor.Sony]);
            var sonyFilePaths = StepAndStare(Sensor.Sony, sonyCamera, startCamera, movementSpeed, movementTimeout,
                _rgbLocation, _sonyMoveBetweenCapture, frameCount, cancellationToken);
            returnMap[sonyCamera.CameraId.ToString()] = string.Join(";", sonyFilePaths);
        }

        // Closes the shutter before the Telops sensors run; ActivateLineScanners opens it again if
        // it runs.
        if (_useMechanicalShutter && (shouldActivateMWIR || shouldActivateLWIR))
        {
            ToggleExternalShutter(setOpen: false);
        }

        // Keep LWIR action first for best performance, stepping would take too long with Telops
        if (shouldActivateLWIR)
        {
            SendEventCameraStarted(Sensor.LWIR);
            var lwirCamera = (ZalneTiaTelopsCamera)cameraDispatcher.GetCamera(_sensorToId[Sensor.LWIR]);
            // In a reflectivity mode the camera does no stepping: it moves to its location,
            // captures the reference target, and stores the result under scFilePath1, with a
            // one-minute move limit.
            if (GetReferenceTarget(cmdMode) is { } target)
            {
                progress.InfoText = "Moving to LWIR reference target location";
                Move(_lwirLocation, MotorDriveMode.AbsolutePosition, Direction, movementSpeed, new Time.Minutes(1));
                progress.InfoText = "Capturing LWIR reference target: " + cmdMode;
                var scPath = lwirCamera.GetAndUpdateReferences(target, cancellationToken);
                returnMap["scFilePath1"] = scPath;
            }
            else
            {
                // A frame count of 0 gives zero steps in StepAndStare, so only the final
                // completion wait runs.
                var frameCount =  frameCounts.GetElementOrZero(_sensorToId[Sensor.LWIR]);
                var lwirFilePaths = StepAndStare(Sensor.LWIR, lwirCamera, startCamera, movementSpeed, movementTimeout,
                    _lwirLocation, _lwirMoveBetweenCapture, frameCount, cancellationToken);
                returnMap[lwirCamera.CameraId.ToString()] = string.Join(";", lwirFilePaths);
            }
        }

        if (shouldActivateMWIR)
        {
            SendEventCameraStarted(Sensor.MWIR);
            var mwirCamera = (ZalneTiaTelopsCamera)cameraDispatcher.GetCamera(_sensorToId[Sensor.MWIR]);
            // Same reference path as LWIR, but the result is stored under scFilePath2 and the move
            // may take up to two minutes.
            if (GetReferenceTarget(cmdMode) is { } target)
            {
                progress.InfoText = "Moving to MWIR reference target location";
                Move(_mwirLocation, MotorDriveMode.AbsolutePosition, Direction, movementSpeed, new Time.Minutes(2));
                progress.InfoText = "Capturing MWIR reference target: " + cmdMode;
                var scPath = mwirCamera.GetAndUpdateReferences(target, cancellationToken);
                returnMap["scFilePath2"] = scPath;
            } else
            {
                var frameCount =  frameCounts.GetElementOrZero(_sensorToId[Sensor.MWIR]);
                var mwirFilePaths = StepAndStare(Sensor.MWIR, mwirCamera, startCamera, movementSpeed, movementTimeout,
                    _mwirLocation, _mwirMoveBetweenCapture, frameCount, cancellationToken);
                returnMap[mwirCamera.CameraId.ToString()] = string.Join(";", mwirFilePaths);
            }
        }
    }
    /// <summary>
    /// Throws CodedException when no shutter was found; otherwise returns false if the driver call
    /// gives anything but CRes_NOERROR. The calls in this class do not check the result.
    /// </summary>
    public bool ToggleExternalShutter(bool setOpen)
    {
        if (_externalShutter == null)
        {
            throw new CodedException(CodedMessage.ZalneTiaError, "External shutter is not available");
        }
        Logger.Debug("Toggling external shutter to setOpen=" + setOpen);
        if (setOpen)
        {
            if (ZalneTiaHelper.ExecuteAndLog(_externalShutter.OpenShutter, "", "", nameof(ToggleExternalShutter)) !=
                ReturnCode.CRes_NOERROR)
            {
                return false;
            }
        }
        else
        {
            if (ZalneTiaHelper.ExecuteAndLog(_externalShutter.CloseShutter, "", "", nameof(ToggleExternalShutter)) !=
                ReturnCode.CRes_NOERROR)
            {
                return false;
            }
        }

        return true;
    }
    
    /// <summary>
    /// Null when no external shutter was found.
    /// </summary>
    public ShutterStatus? ExternalShutterState => _externalShutter?.GetStatus();

    /// <summary>
    /// One sweep: move to a run-up point, warm up and dark-reference SWIR/VNIR, open the shutter,
    /// start each line camera, drive to the end at scanSpeed, wait for every capture, then collect
    /// the profiler file.
    /// </summary>
    private void ActivateLineScanners(ScanDto scanDto, Dictionary<string, string> returnMap)
    {
        var (
            cmdMode,
            startLocation,
            scanLength,
            _,
            scanSpeed,
            moveSpeed,
            _,
            onCameraStarted,
            _,
            movementTimeout,
            cameraIds,
            cameraDispatcher,
            startCamera,
            progress,
            frameCounts,
            darkrun
        ) = scanDto;
        
        
        // Run-up and run-out distances, worked out by the base class from the scan speed.
        var (distanceToStart, distanceToExit) = CalcDistance(scanSpeed);
        var token = progress.Token;
        var isWhiteReference = cmdMode == "WhiteReference";
        var shouldActivateProfiler = ShouldActiveSensor(Sensor.Profile, cmdMode, cameraIds, token);
        var shouldActivateSWIR = ShouldActiveSensor(Sensor.SWIR, cmdMode, cameraIds, token);
        var shouldActivateVNIR = ShouldActiveSensor(Sensor.VNIR, cmdMode, cameraIds, token);
        float actualStartLocation;
        // Starting at _profileLocation lengthens the scan so it still ends at the same place. For
        // example, profile 100, line scanners 250 and length 500 give a start of 100 and a length
        // of 650, ending at 750, which is 250 + 500.
        if (isWhiteReference)
        {
            actualStartLocation = startLocation;
        } 
        else if (shouldActivateProfiler)
        {
            actualStartLocation = _profileLocation;
            scanLength += (_lineScannersLocation - _profileLocation);
        }
        else
        {
            actualStartLocation = _lineScannersLocation;
        }

        // Start position is the position where the camera starts scanning + distance to travel before reaching uniform velocity
        var startPosition = Math.Max(MinLength, actualStartLocation - distanceToStart);
        var endPosition = actualStartLocation + scanLength + distanceToExit;
        var driveDirection = Direction;
        // If the table is already past the start point, it drives back in the negative direction
        // instead of the default Direction.
        if (Position > startPosition) driveDirection = MotorDirection.Negative; // shorter path - less start-end overhed.
        
        Move(startPosition, MotorDriveMode.AbsolutePosition, driveDirection, moveSpeed, movementTimeout);
        var runningLineScanners = new List<ManualResetEventSlim>();

        if (shouldActivateSWIR || shouldActivateVNIR)
        {
            // Waits are turned off for a dark run, or when only one of SWIR and VNIR runs; with
            // both running and no dark run, the cameras keep their waits.
            var shouldWaitInPreCapture = darkrun || !(shouldActivateSWIR && shouldActivateVNIR);
            if (shouldActivateSWIR)
            {
                PreCaptureDarkRefAndWarmUp(Sensor.SWIR, cameraDispatcher, progress, shouldWaitInPreCapture, cmdMode);
            }

            if (shouldActivateVNIR)
            {
                PreCaptureDarkRefAndWarmUp(Sensor.VNIR, cameraDispatcher, progress, shouldWaitInPreCapture, cmdMode);
            }
        }

        // Opened only after warm-up and dark references, and before any line camera is started.
        if (_useMechanicalShutter)
        {
            ToggleExternalShutter(setOpen: true);
        }

        ManualResetEventSlim completeEvent;
        // Profiler, VNIR and SWIR start in that order before the sweep; each start returns an
        // event that is set when its capture completes, and the list keeps them all.
        if (shouldActivateProfiler)
        {
            SendEventCameraStarted(Sensor.Profile);
            var profilerId = _sensorToId[Sensor.Profile];
            var frameCount = frameCounts.GetElementOrZero(profilerId);
          
            completeEvent = startCamera(new StartCameraArguments(profilerId, frameCount, false));
            runningLineScanners.Add(completeEvent);
        }

        if (shouldActivateVNIR)
        {
            SendEventCameraStarted(Sensor.VNIR);
            var vnirId = _sensorToId[Sensor.VNIR];
            var frameCount = frameCounts.GetElementOrZero(vnirId);
            completeEvent = startCamera(new StartCameraArguments(vnirId, frameCount, false));
            runningLineScanners.Add(completeEvent);
        }

        if (shouldActivateSWIR)
        {
            SendEventCameraStarted(Sensor.SWIR);
            var swirId = _sensorToId[Sensor.SWIR];
            var frameCount = frameCounts.GetElementOrZero(swirId);
            completeEvent = startCamera(new StartCameraArguments(swirId, frameCount, false));
            runningLineScanners.Add(completeEvent);
        }

        // The onCameraStarted callback is used only for white reference runs.
        if (isWhiteReference)
        {
            onCameraStarted();
        }

        // Cancellation during the sweep is logged and not rethrown, so the method goes on to stop
        // the profiler and ExecuteSequence returns the files gathered so far; a Move timeout is a
        // CodedException and is not caught here.
        try
        {
            Move(endPosition, MotorDriveMode.AbsolutePosition, MotorDirection.Positive, scanSpeed, movementTimeout);
            foreach (var r in runningLineScanners)
            {
                // Each scanner gets the full movementTimeout after the sweep ends; running out of
                // time only logs a warning.
                if (!r.Wait(movementTimeout.TimeSpan, token))
                {
                    Logger.Warn("Timeout waiting for line scanner capture completion during " + cmdMode);
                }
            }
        }
        catch (OperationCanceledException)
        {
            Logger.Debug("Cancellation requested");
        } finally
        {
            // Waits are restored on both line cameras whether or not they were turned off, even if
            // the sweep failed.
            if (shouldActivateVNIR)
                ((ZalneTiaCamera)cameraDispatcher.GetCamera(_sensorToId[Sensor.VNIR])).EnableWaits();
            if (shouldActivateSWIR)
                ((ZalneTiaCamera)cameraDispatcher.GetCamera(_sensorToId[Sensor.SWIR])).EnableWaits();
        }

        if (shouldActivateProfiler)
        {
            var profilerId = _sensorToId[Sensor.Profile];
            var profiler = (ZalneTiaLineProfiler)cameraDispatcher.GetCamera(profilerId);
            Logger.Debug("profiler.framecount: " + profiler.FrameNumber + " frames ignored: " + profiler.IgnoredFramesCount);
            // The profiler writes a single bin file, so its entry holds one path instead of a
            // joined list.
            profiler.StopCapture();
            returnMap[profilerId.ToString()] = profiler.ProfileBinPath;
        }
    }
    /// <summary>
    /// Warm-up always comes before the dark reference, and white reference runs skip the dark
    /// reference entirely.
    /// </summary>
    private void PreCaptureDarkRefAndWarmUp(Sensor sensor, IRuntime runtime, IBreezeProgress progressManager, bool disableWaits, string mode)
    {
        var cameraId = _sensorToId[sensor];
        var cam = (ZalneTiaCamera)runtime.GetCamera(cameraId);
        cam.PreCaptureWarmup(progressManager);
        if (disableWaits)
        { 
            cam.DisableWaits(); 
        }

        if (mode == "WhiteReference")
        {
            Logger.Debug("Skipping explicit dark reference capture for WhiteReference");
            return;
        }
        runtime.TakeAndSetDarkReference(cam, progressManager);
    }

    /// <summary>
    /// A sensor takes part when it is active, connected and its camera is among the scan's
    /// cameras. A reference-target mode captures only with the Telops sensors. Cancellation is
    /// checked before each decision.
    /// </summary>
    private bool ShouldActiveSensor(Sensor sensor, string mode, IReadOnlyList<int> cameraIds, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (GetReferenceTarget(mode) != null && sensor is not (Sensor.LWIR or Sensor.MWIR))
        {
            return false;
        }

        // TryGetValue excludes sensors that cameraIdsInOrder never reached; with only three ids,
        // for instance, MWIR, VNIR and SWIR are never selected.
        return _activeSensors.Contains(sensor) && _sensorToId.TryGetValue(sensor, out var id) && id >= 0 &&
               cameraIds.Contains(id);
    }

    /// <summary>
    /// Only the four reflectivity modes map to a target; any other mode, including WhiteReference,
    /// returns null and leads to normal capture.
    /// </summary>
    private static ZalneTiaTelopsCamera.ReferenceTarget? GetReferenceTarget(ReadOnlySpan<char> mode)
    {
        return mode switch
        {
            "Reflectivity1" => ZalneTiaTelopsCamera.ReferenceTarget.High1,
            "Reflectivity2" => ZalneTiaTelopsCamera.ReferenceTarget.High2,
            "Reflectivity3" => ZalneTiaTelopsCamera.ReferenceTarget.Low1,
            "Reflectivity4" => ZalneTiaTelopsCamera.ReferenceTarget.Low2,
            _ => null
        };
    }

    /// <summary>
    /// Starts the camera once for all frames, then visits stops at startLocation + stepLength × i.
    /// For example, 1000 frames with 512 image lines gives Ceiling(1.95) = 2 stops, at
    /// startLocation and at startLocation + stepLength. At each stop it sends the event, waits up
    /// to 40 s for SignalMovement, then collects that snapshot's file.
    /// </summary>
    private List<string> StepAndStare(Sensor sensor,
        ICamera camera, 
        Func<StartCameraArguments, ManualResetEventSlim> startSpecificCameraByCameraId, 
        float movementSpeed,
        Time movementTimeout,
        float startLocation, 
        float stepLenght, 
        int frameCount, 
        CancellationToken token)
    {
        var ret = new List<string>();
        try
        {
            var count = (int)Math.Ceiling((float)frameCount / camera.ImageLines);
            var cameraType = camera.GetCameraType;
            Logger.Debug("Activating " + cameraType + " with " + count + " steps");
            _isInSnapShotPosition = false;
            var captureEvent = startSpecificCameraByCameraId(new StartCameraArguments(camera.CameraId, frameCount, false));
            var i = 0;
            // Checks capture completion for 1 ms before each step and throws if the scan is
            // cancelled; the loop ends on completion or after count stops.
            while (!captureEvent.Wait(1, token) && i < count)
            {
                // Reset before moving, so a signal left over from the previous stop cannot release
                // this one.
                _requestMovement.Reset();
                var pos = startLocation + stepLenght * i;
                i++;
                Logger.Debug("Step to " + pos);
                Move(pos, MotorDriveMode.AbsolutePosition, Direction, movementSpeed, movementTimeout);  
                _isInSnapShotPosition = true; //(not enough: need also to wait until first capture started.)
                SendEventCameraStarted(sensor);
                if (!_requestMovement.Wait(TimeSpan.FromSeconds(40), token))
                {
                    // this might happen if SCANTIMEOUT is too short - we have more step-step-stare event in queue than fit in time.
                    Logger.Warn("Failed to recivece clearence to move - exit camera loop: " + cameraType);
                    break;
                }
                ret.Add(camera.GetPostSnapShotCaptureFile());
            }

            // After the last stop, waits up to 40 s more for the camera to report that the whole
            // capture is complete.
            if (!captureEvent.Wait(TimeSpan.FromSeconds(40), token))
            {
                Logger.Warn("Failed to recivece capture complete from camera, type=" + cameraType);
            }

            // Left true after the sequence, so IsPositionReached keeps reporting these cameras as
            // ready until the next SignalMovement.
            _isInSnapShotPosition = true;
            Logger.Debug("Finished " + cameraType + " with " + ret.Count + " files, steps taken:" + i);
        }
        catch (OperationCanceledException)
        {
            Logger.Debug("Step-and-stare Cancellation requested");
            // Rethrown, so file paths collected before the cancellation are not returned.
            throw;
        }

        return ret;
    }

    /// <summary>
    /// Skips homing when it is disabled, and skips moves shorter than 0.01. Moves that cross zero
    /// are split at 0, with speedAtNegativePosition used on the negative side: 50 → -10 goes to 0
    /// at the requested speed, then to -10 at 20; -5 → 100 goes to 0 at 20, then to 100 at the
    /// requested speed.
    /// </summary>
    public override void Move(float destination, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
    {
        if (_disableHoming && driveMode == MotorDriveMode.PositionAsReferencePoint)
        {
            Logger.Debug("Skipping homing");
            return;
        }

        var token = _scanToken ?? CancellationToken.None;
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // One timeout covers the whole move, including both legs of a split move.
            linkedCts.CancelAfter(timeout.TimeSpan);

            Logger.Debug("Move, current position: " + Position + " destination: " + destination + " at speed " + speed.ToString("F2") + " mm/s");

            if (Math.Abs(Position - destination) < 0.01f)
            {
                Logger.Debug("No move - already at postion");
                return;
            }

            var moveToken = linkedCts.Token;
            // base.Move runs on a pool thread so the caller can stop waiting as soon as the linked
            // token fires; the catch block then halts the motor with Stop(true).
            Task.Run(() =>
            {
                if (destination < 0F && Position > 0F)
                {
                    base.Move(0, driveMode, direction, speed, timeout);
                    // The second leg is skipped if cancellation or timeout happened during the
                    // first.
                    if (moveToken.IsCancellationRequested) return;
                    base.Move(destination, driveMode, direction, speedAtNegativePosition, timeout);
                    return;
                }

                if (Position < 0F && destination >= 0F)
                {
                    base.Move(0, driveMode, direction, speedAtNegativePosition, timeout);
                    if (moveToken.IsCancellationRequested) return;
                    base.Move(destination, driveMode, direction, speed, timeout);
                    return;
                }

                if (destination < 0F)
                {
                    base.Move(destination, driveMode, direction, speedAtNegativePosition, timeout);
                    return;
                }

                base.Move(destination, driveMode, direction, speed, timeout);
            }, linkedCts.Token).Wait(linkedCts.Token);
        }
        catch (OperationCanceledException)
        {
            // The motor is stopped in both cases. Cancellation of the scan is rethrown as
            // OperationCanceledException, while a fired linked token with the scan token still
            // live means timeout and becomes CodedException.
            Stop(true);
            Logger.Warn($"Move operation aborted: {(token.IsCancellationRequested ? "cancelled" : "timeout")}");
            if (token.IsCancellationRequested) throw;
            throw new CodedException(CodedMessage.ZalneTiaError, "Move to " + destination + " timed out");
        }
    }

    /// <summary>
    /// Cancels the shutter monitor before disposing the shutter it polls, then releases the event
    /// and the base driver.
    /// </summary>
    public override void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
        _externalShutter?.Dispose();
        _requestMovement?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Shutter operations used by this class, so the driver object is reached only through this
    /// interface.
    /// </summary>
    public interface IExternalShutter : IDisposable
    {
        ReturnCode OpenShutter();
        ReturnCode CloseShutter();
        ReturnCode IsShutterOpen(ref bool isOpen);
        ShutterStatus GetStatus();
        string GetId();
    }

    /// <summary>
    /// Forwards each call unchanged to the driver's shutter object and disposes that object when it
    /// is disposed itself.
    /// </summary>
    private class ExternalShutterWrapper(global::zalnetia.ExternalShutter physicalShutter) : IExternalShutter
    {
        public ReturnCode OpenShutter()
        {
            return physicalShutter.openShutter();
        }

        public ReturnCode CloseShutter()
        {
            return physicalShutter.closeShutter();
        }

        public ReturnCode IsShutterOpen(ref bool isOpen)
        {
            return physicalShutter.isShutterOpen(ref isOpen);
        }

        public ShutterStatus GetStatus()
        {
            return physicalShutter.getStatus();
        }

        public string GetId()
        {
            return physicalShutter.getId();
        }

        public void Dispose()
        {
            physicalShutter.Dispose();
        }
    }
}
