/*
 * Hosts the device side of a workspace: the constructor creates and initialises each selected
 * camera through DeviceTable, starts the sample mover's motors and builds a combined camera when
 * the first camera's mode merges them. Start opens two line servers; each command line becomes
 * CommandArgs, is dispatched by Execute and answered as JSON carrying the request's Id, while
 * events go out as JSON on the event server. Per camera id, GetApi lazily creates a BreezeApi with
 * its ReferenceHandler and CameraReader. LoadWorkflow must run before StartPrediction, which feeds
 * frames through PredictFrame and reports found objects through OnObjectFound. Dispose stops
 * captures first, then releases writers, servers, APIs, cameras and motors.
 */
using System.Globalization;
using System.Reflection;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.ML.Train;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.Settings;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.License;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using Newtonsoft.Json;
using NLog;

namespace Jallavia.Breeze.Runtime;

/// <summary>
/// The runtime: creates the workspace's cameras and motors, takes commands on the command port
/// and sends events on the event port.
/// </summary>
public sealed class BreezeRuntime : IRuntime, IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly WorkspacePath _workspace;
    private readonly List<ICamera> _cameras = [];
    private readonly InitializedMotors _motors = new();
    /// <summary>
    /// The per-camera dictionaries are keyed by CameraId; _apis and _readers are filled together in
    /// GetApi, so every id with an API also has a reader.
    /// </summary>
    private readonly Dictionary<int, BreezeApi> _apis = new();
    /// <summary>
    /// Set by LoadWorkflow; StartPrediction treats a missing entry as no workflow loaded, and
    /// OnObjectFound uses the level to choose which samples become events.
    /// </summary>
    private readonly Dictionary<int, int> _segmentationLevels = new();
    private readonly Dictionary<int, CameraReader> _readers = new();
    /// <summary>
    /// The capture task per camera; a completed task lets the camera start a new capture.
    /// </summary>
    private readonly Dictionary<int, Task> _predictions = new();
    /// <summary>
    /// Only cameras whose loaded workflow named a group folder have a writer here.
    /// </summary>
    private readonly Dictionary<int, MeasurementWriter> _writers = new();
    private readonly MeasurementSettings _measurementSettings;
    private readonly MultiCamera _multiCamera;
    /// <summary>
    /// Both servers stay null until Start, so CommandPort and EventPort throw a
    /// NullReferenceException before it.
    /// </summary>
    private LineServer _commandServer;
    private LineServer _eventServer;

    public BreezeRuntime(WorkspacePath workspace)
    {
        _workspace = workspace;
        Settings = workspace.RuntimeSettings;
        _measurementSettings = workspace.MeasurementSettings;

        // Null entries and entries without a selected camera are skipped; the order of the rest
        // decides camera order and whose CameraMode is read below.
        var selected = workspace.CameraSettings.Settings.Where(s => s?.SelectedCamera != null).Select(s => s.SelectedCamera).ToList();
        foreach (var setting in selected)
        {
            // An unknown device name makes CreateCamera throw an ArgumentException, which ends
            // construction.
            var camera = DeviceTable.CreateCamera(setting.DeviceName, this);
            // Initialize runs before ApplySettings, so the workspace's values are written onto an
            // already initialised camera.
            camera.Initialize(new CommandArgs(setting.Arguments, BreezeProgressImpl.CreateEmpty()));
            ApplySettings(camera, setting);
            _cameras.Add(camera);
            Logger.Info($"Camera {camera.CameraId}: {setting.DeviceName} ({camera.GetName})");
        }

        // InitializeMotor is passed as the callback, so each motor the mover names is created once
        // and registered in _motors; with no selected mover no motor starts here.
        var mover = workspace.SampleMoverSettings.Settings.SelectedMover;
        mover?.InitializeMotors(new CommandArgs(mover.Arguments), InitializeMotor, _cameras);

        // Several cameras are combined as the first <cameras> element's mode says; in SeparateFiles
        // mode each camera is addressed by its own id.
        var mode = selected.Count > 1 ? MultiCamera.MultiCameraSetting.Parse(selected[0].Arguments["CameraMode"]).Mode : MultiCamera.MultiCameraMode.None;
        // Only merged modes get a combined camera; it is given the first registered motor, or null
        // when there is none.
        if (MultiCamera.IsMerged(mode))
        {
            _multiCamera = MultiCamera.Create(this, mode, _cameras, _motors.FirstOrDefault());
        }
    }

    /// <summary>
    /// The typed values of a camera's settings that the workspace gives.
    /// </summary>
    private static void ApplySettings(ICamera camera, MultiCameraSettings.CameraSetting setting)
    {
        // int.Parse throws on text that is not a whole number, so the CameraId argument must be
        // numeric.
        camera.CameraId = int.Parse(setting.Arguments["CameraId"]);
        // Null values keep the camera's own defaults, while FlipPixels and Offset are always
        // overwritten.
        if (setting.FrameRate != null) camera.FrameRate = setting.FrameRate.Value;
        if (setting.IntegrationTime != null) camera.IntegrationTime = setting.IntegrationTime.Value;
        if (setting.FieldOfView != null) camera.FieldOfView = setting.FieldOfView.Value;
        if (setting.MaxLag != null) camera.MaxLag = setting.MaxLag.Value;
        if (setting.RgbBands != null) camera.RgbBands = setting.RgbBands;
        camera.FlipPixels = setting.FlipPixels;
        camera.Offset = setting.Offset;
    }

    public RuntimeSettings Settings { get; }

    public IMeasurementSettings MeasurementSettings => _measurementSettings;

    public string WorkspacePath => _workspace.WsPath;

    public RecordMode RecordMode => RecordMode.Continuous;

    public int CommandPort => _commandServer.Port;

    public int EventPort => _eventServer.Port;

    public void Start()
    {
        // The event server opens before the command server, so events raised by the first commands
        // already have a server to go to.
        _eventServer = new LineServer(Settings.EventPort);
        _commandServer = new LineServer(Settings.CommandPort, (line, client) => HandleLine(line, client));
        SendEvent(CodedMessage.BreezeRuntimeStarted, "Runtime started");
    }

    /// <summary>
    /// Without an id: the combined camera when the workspace combines several, else the first.
    /// </summary>
    public ICamera GetCamera(int? cameraId) =>
        (cameraId == null ? _multiCamera : null)
        ?? _cameras.FirstOrDefault(camera => camera.CameraId == (cameraId ?? 0))
        ?? throw new CodedException(CodedMessage.GeneralCommandError, $"No camera with id {cameraId}");

    /// <summary>
    /// References are taken, checked and written to the workspace by the camera's ReferenceHandler.
    /// </summary>
    public void TakeAndSetDarkReference(ICamera camera, IBreezeProgress progress) =>
        GetApi(camera.CameraId).ReferenceHandler.TakeDarkReference(progress, camera, ReferenceHandler.ReferenceAction.Take, SpectralReference.ReferenceType.Dark);

    /// <summary>
    /// Every event goes out as a JSON object with Name, Code and Message; with shouldLog false, as
    /// for motor and prediction-object events, it is sent without logging.
    /// </summary>
    public void SendEvent(string message, string eventName = "InitializationEvent", int eventCode = 6001, bool shouldLog = true)
    {
        if (shouldLog)
        {
            Logger.Info($"{eventName} ({eventCode}): {message}");
        }

        // Before Start the event server is null, so events raised during construction are only
        // logged.
        _eventServer?.Send(JsonConvert.SerializeObject(new { Name = eventName, Code = eventCode, Message = message }));
    }

    /// <summary>
    /// A null message falls back to the coded message's own text.
    /// </summary>
    private void SendEvent(CodedMessage codedMessage, string message, bool shouldLog = true) =>
        SendEvent(message ?? codedMessage.Message, codedMessage.Name, codedMessage.Code, shouldLog);

    /// <summary>
    /// A second call for an already registered name returns at once, leaving that motor and the
    /// arguments it started with unchanged.
    /// </summary>
    private void InitializeMotor(CommandArgs args, string deviceName)
    {
        if (_motors.FindExistingInstance(deviceName) != null)
        {
            return;
        }

        // Each motor's events carry its own id.
        var motor = DeviceTable.CreateMotor(deviceName);
        motor.Id = Guid.NewGuid();
        motor.Initialize(args);
        // Motor events skip the log and carry MotorRuntimeEvent's code, with the motor's event
        // type as the name.
        motor.EventBus = (type, json) => SendEvent(json, type, CodedMessage.MotorRuntimeEvent.Code, false);
        // EventBus is assigned before publication starts, so the first event already has somewhere
        // to go.
        motor.StartEventPublication();
        _motors[deviceName] = motor;
    }

    private void HandleLine(string line, LineClient client)
    {
        // id is declared outside the try so that a failure after it has been read still answers
        // with the request's Id; if the line cannot be parsed at all, the error reply has a null
        // Id.
        object id = null;
        try
        {
            // The error callback captures the variable id, so errors reported later through args
            // carry the Id read on the next line.
            var args = new CommandArgs(line, client, e => SendError(client, id, e), BreezeProgressImpl.CreateEmpty());
            id = args.GetValueOrNull("Id");
            var result = Execute(args.GetValueOrThrowException("Command"), args);
            // Commands that return nothing reply with a null Result.
            client.Send(JsonConvert.SerializeObject(new { Id = id, Success = true, Result = result }));
        }
        catch (Exception e)
        {
            SendError(client, id, e);
        }
    }

    private void SendError(LineClient client, object id, Exception exception)
    {
        // The exception is logged before unwrapping, so the log keeps the reflection wrapper as
        // well.
        Logger.Error(exception);
        // A property that the camera refuses throws inside the reflection call.
        if (exception is TargetInvocationException { InnerException: { } inner })
        {
            exception = inner;
        }

        // CodedExceptions keep their own name and code; licence failures become InvalidLicense and
        // anything else GeneralCommandError, both with the exception's text. Example: an unknown
        // command arrives as a CodedException and keeps GeneralCommandError with the text "Unknown
        // command: ...".
        var message = exception switch
        {
            CodedException coded => coded.CodedMessage,
            BreezeLicense.LicenseException => new CodedMessage(CodedMessage.InvalidLicense, exception.Message),
            _ => new CodedMessage(CodedMessage.GeneralCommandError, exception.Message)
        };
        client.Send(JsonConvert.SerializeObject(new { Id = id, Success = false, Error = new { message.Name, message.Code, message.Message } }));
    }

    private object Execute(string command, CommandArgs args)
    {
        // Only the commands that use a camera look it up, so a workspace without one can still list devices and train.
        ICamera Camera() => GetCamera(args.IsSet("CameraId") ? args.GetValueInt("CameraId", 0) : null);
        // Without a CameraId argument, Camera() passes null to GetCamera, which gives the combined
        // camera when there is one and otherwise the camera whose CameraId is 0.
        switch (command)
        {
            case "LoadWorkflow":
                return LoadWorkflow(Camera(), args);
            case "TakeDarkReference":
                TakeAndSetDarkReference(Camera(), args.ProgressManager);
                return null;
            case "TakeWhiteReference":
                var white = Camera();
                GetApi(white.CameraId).ReferenceHandler.TakeWhiteReference(args.ProgressManager, white, ReferenceHandler.ReferenceAction.Take);
                return null;
            case "StartPrediction":
                StartPrediction(Camera(), args);
                return null;
            case "StopPrediction":
                StopPrediction(Camera().CameraId);
                return null;
            case "GetProperty":
                return GetProperties(Camera(), args.GetValueOrNull("Name"));
            case "SetProperty":
                var camera = Camera();
                // GetPropertyValue returns a property of the camera together with the requested
                // value as text.
                var (property, value) = args.GetPropertyValue(camera);
                // A nullable property is converted to its underlying type; enums parse by name or
                // number ignoring case, and other types go through Convert.ChangeType with the
                // invariant culture, so "12.5" reads the same on any machine locale.
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property.SetValue(camera, type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                // The value is read back, so the reply shows what the camera actually kept rather
                // than what was sent.
                return property.GetValue(camera);
            case "GetAvailableDevices":
                return DeviceTable.GetAvailableDevices(args.GetValueOrThrowException("DeviceName"), args);
            case "Train":
                // Train needs no camera and reads the whole line as a TrainCommand.
                return new TrainHandler(JsonConvert.DeserializeObject<TrainCommand>(args.JsonLine)).Perform(args.ProgressManager, BreezeRuntimeUtil.GetVersionStr());
            case "MoveMotor":
                // A motor that no sample mover created starts on its first move, with the command's own arguments.
                var deviceName = args.GetValueOrThrowException("DeviceName");
                // An already registered motor is left as it is, so the arguments of this command
                // do not reconfigure it.
                InitializeMotor(args, deviceName);
                var motor = _motors[deviceName];
                // Defaults are Absolute drive, Forward, speed 10 and a 30-second timeout; unknown
                // DriveMode or Direction text falls back to those defaults instead of failing.
                motor.Move(args.GetValueOrThrowException<float>("Destination"), args.GetValue("DriveMode", "Absolute").ToEnum(MotorDriveMode.Absolute),
                    args.GetValue("Direction", "Forward").ToEnum(MotorDirection.Forward), args.GetValueFloat("Speed", 10f), new Time.Seconds(args.GetValueInt("TimeOut", 30)));
                return motor.Position;
            default:
                throw new CodedException(CodedMessage.GeneralCommandError, $"Unknown command: {command}");
        }
    }

    private BreezeApi GetApi(int cameraId)
    {
        // The lock makes sure only one API is created per camera id, even when two commands ask at
        // the same time.
        lock (_apis)
        {
            if (!_apis.TryGetValue(cameraId, out var api))
            {
                // Each camera id gets its own licence object, reader and API.
                var license = new BreezeLicense();
                var reader = _readers[cameraId] = new CameraReader();
                Action<Exception> onError = e => SendEvent(CodedMessage.GeneralError, e.Message);
                // The handler reads frames from the running prediction when an action takes a reference.
                api = new BreezeApi(license, onError, evaluation => OnObjectFound(cameraId, evaluation))
                {
                    ReferenceHandler = new ReferenceHandler(license, _measurementSettings, onError, type =>
                    {
                        // An outdated reference is announced as an event whose message is the
                        // camera id.
                        SendEvent(type == SpectralReference.ReferenceType.Dark ? CodedMessage.DarkReferenceOutdated : CodedMessage.WhiteReferenceOutdated, cameraId.ToString());
                        return true;
                    }, reader, _workspace)
                };
                // The handler starts before the API is stored, so any API found in _apis already
                // has a running handler.
                api.ReferenceHandler.Start();
                _apis[cameraId] = api;
            }

            return api;
        }
    }

    private string LoadWorkflow(ICamera camera, CommandArgs args)
    {
        // The same line is read again as a LoadWorkflowCommand, which WorkflowInfo carries as its
        // Command.
        var command = JsonConvert.DeserializeObject<LoadWorkflowCommand>(args.JsonLine);
        return LoadWorkflow(args.GetValueOrThrowException("FilePath"), new WorkflowInfo(camera, command, _motors));
    }

    /// <summary>
    /// Loads a workflow file (relative to the workspace) for the workflow info's camera.
    /// </summary>
    public string LoadWorkflow(string filePath, WorkflowInfo info)
    {
        // GetApi runs first so the API and reader exist for this camera before anything else uses
        // them.
        var api = GetApi(info.CameraId);
        // The previous workflow's measurements are saved before it is replaced.
        if (_writers.Remove(info.CameraId, out var previous))
        {
            previous.CleanUp();
        }

        info.RuntimeVersion = BreezeRuntimeUtil.GetVersionStr();
        // The path is resolved against the workspace folder; FieldOfView, LineWidth, BandCount and
        // MaxSignal must have values, or .Value throws an InvalidOperationException.
        var workflow = api.LoadWorkflow(Path.Combine(_workspace.WsPath, filePath), info, info.FieldOfView.Value,
            info.LineWidth.Value, info.BandCount.Value, info.BandNames, info.RgbBands, info.MaxSignal.Value);
        // Loading clears the references; the camera's latest ones in the workspace are set again.
        api.ReferenceHandler.SetAllReferencesFromLatestFiles(info.Camera);
        // Storing the level here is what lets StartPrediction run for this camera.
        _segmentationLevels[info.CameraId] = workflow.SegmentationLevel;
        // A group folder (relative to the workspace) receives the measurements; in SeparateFiles mode each
        // camera's names end with its id.
        var command = info.Command;
        // Without a group folder no new writer is kept, so after the previous writer was cleaned
        // up above the camera saves no measurements.
        if (!string.IsNullOrEmpty(command?.GroupFolder))
        {
            // The folder is created if missing and stored back on the command as an absolute path.
            command.GroupFolder = Directory.CreateDirectory(Path.Combine(_workspace.WsPath, command.GroupFolder)).FullName;
            var writer = new MeasurementWriter(command, info.Camera, workflow, info, _workspace.TempPath,
                _cameras.Count > 1 && _multiCamera == null ? $"Camera{info.CameraId}" : "");
            writer.Init(api.Predictor);
            _writers[info.CameraId] = writer;
        }

        SendEvent(CodedMessage.WorkflowLoaded, workflow.Name);
        return workflow.Name;
    }

    private void StartPrediction(ICamera camera, CommandArgs args)
    {
        var api = GetApi(camera.CameraId);
        // Only one capture runs per camera; an earlier task that has completed is simply replaced.
        if (_predictions.TryGetValue(camera.CameraId, out var running) && !running.IsCompleted)
        {
            throw new CodedException(CodedMessage.GeneralCommandError, "Prediction is already running");
        }

        if (!_segmentationLevels.ContainsKey(camera.CameraId))
        {
            throw new CodedException(CodedMessage.WorkflowNotLoaded);
        }

        // The handler is marked Predicting before capture starts, and the continuation sets it
        // back to Idle whether the capture ends normally, stops or fails.
        api.ReferenceHandler.State = ReferenceHandler.RuntimeState.Predicting;
        // A failed capture has already been sent as an error event; either way the handler is idle again.
        var writer = _writers.GetValueOrDefault(camera.CameraId);
        // A missing FrameCount is passed to the reader as -1. The writer is read once here, so a
        // workflow loaded during the capture does not change which writer this capture uses.
        _predictions[camera.CameraId] = _readers[camera.CameraId].CaptureFrames(camera, args.GetValueInt("FrameCount", -1), false, frame => PredictFrame(api, writer, frame),
                () => api.StopAndWaitUntilFinished(true), e => SendEvent(CodedMessage.GeneralError, e.Message))
            .ContinueWith(_ => api.ReferenceHandler.State = ReferenceHandler.RuntimeState.Idle);
    }

    /// <summary>
    /// An evaluation's failure comes back from the next frame; it is sent to the client, as camera
    /// drivers may only log what their frame callback throws. A measurement writer gets each frame
    /// before the object identification can end a measurement that it saves.
    /// </summary>
    private void PredictFrame(BreezeApi api, MeasurementWriter writer, RawFrame frame)
    {
        try
        {
            var stack = api.PredictFrameOnly(frame);
            writer?.Apply(stack);
            // Object identification comes after the writer, because it can reach OnObjectFound and
            // save a measurement that needs this frame.
            api.ObjectIdentification(stack);
        }
        catch (Exception e)
        {
            SendEvent(CodedMessage.GeneralError, e.Message);
            // The exception is rethrown after the event so the reader still sees the failed frame.
            throw;
        }
    }

    private void StopPrediction(int cameraId)
    {
        if (!_predictions.TryGetValue(cameraId, out var prediction))
        {
            return;
        }

        if (!prediction.IsCompleted)
        {
            // Only a running capture is asked to stop; Wait then blocks until the task, including
            // the continuation that sets the handler Idle, has finished.
            _readers[cameraId].StopReadFrames();
        }

        prediction.Wait();
    }

    private void OnObjectFound(int cameraId, WorkflowEvaluation evaluation)
    {
        // One event is sent per sample at the workflow's segmentation level, child objects
        // included when the API's event settings ask for them.
        var api = _apis[cameraId];
        evaluation.RootSample.ForEachSample(_segmentationLevels[cameraId], api.PredObjectEventSettings.IncludeChildObject, (sample, isChild) =>
            SendEvent(CodedMessage.PredictionObject, new PredictionObject(cameraId, sample, evaluation.FrameAndRefs.Frames, api.DescriptorNodes, false, isChild).ToJson(), false));
        // A measurement is saved only when a writer exists and accepts this evaluation.
        if (_writers.TryGetValue(cameraId, out var writer) && writer.ShouldSave(evaluation))
        {
            writer.SaveMeasurement(evaluation, api.WorkflowInfo.Camera, _motors);
        }
    }

    private static object GetProperties(ICamera camera, string name)
    {
        if (name != null)
        {
            // With a name, only that property is read, and its exceptions are not caught here.
            return PropertyFinder.FindProperty(camera, property => property.Name == name, name).GetValue(camera);
        }

        var properties = new SortedDictionary<string, object>();
        // Only readable, non-indexed properties of the camera's runtime type are listed.
        foreach (var property in camera.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            // Only primitive, enum and string values are kept, so the result is a flat,
            // name-sorted map.
            if (type.IsPrimitive || type.IsEnum || type == typeof(string))
            {
                try
                {
                    properties[property.Name] = property.GetValue(camera);
                }
                catch (Exception e) when (e.InnerException is NotSupportedException or NotImplementedException)
                {
                    // The camera does not offer this property.
                }
            }
        }

        return properties;
    }

    public void Dispose()
    {
        // Captures stop first so no frame reaches a writer or an API while they are being
        // released.
        foreach (var cameraId in _predictions.Keys)
        {
            StopPrediction(cameraId);
        }

        // Writers are cleaned up after the captures end and before the APIs are disposed.
        foreach (var writer in _writers.Values)
        {
            writer.CleanUp();
        }

        _multiCamera?.Dispose();
        _commandServer?.Dispose();
        _eventServer?.Dispose();
        // Each API's reference handler is cleaned up before the API itself is disposed.
        foreach (var api in _apis.Values)
        {
            api.ReferenceHandler.CleanUp();
            api.Dispose();
        }

        // Only cameras whose type implements IDisposable are disposed.
        foreach (var camera in _cameras.OfType<IDisposable>())
        {
            camera.Dispose();
        }

        _motors.Dispose();
    }
}
