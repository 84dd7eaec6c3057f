using System.Globalization;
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
    private readonly Dictionary<int, BreezeApi> _apis = new();
    private readonly Dictionary<int, int> _segmentationLevels = new();
    private readonly CameraReader _reader = new();
    private readonly MeasurementSettings _measurementSettings;
    private readonly MultiCamera _multiCamera;
    private LineServer _commandServer;
    private LineServer _eventServer;
    private Task _prediction = Task.CompletedTask;

    public BreezeRuntime(WorkspacePath workspace)
    {
        _workspace = workspace;
        Settings = workspace.RuntimeSettings;
        _measurementSettings = workspace.MeasurementSettings;

        var selected = workspace.CameraSettings.Settings.Where(s => s?.SelectedCamera != null).Select(s => s.SelectedCamera).ToList();
        foreach (var setting in selected)
        {
            var camera = DeviceTable.CreateCamera(setting.DeviceName, this);
            camera.Initialize(new CommandArgs(setting.Arguments, BreezeProgressImpl.CreateEmpty()));
            ApplySettings(camera, setting);
            _cameras.Add(camera);
            Logger.Info($"Camera {camera.CameraId}: {setting.DeviceName} ({camera.GetName})");
        }

        var mover = workspace.SampleMoverSettings.Settings.SelectedMover;
        mover?.InitializeMotors(new CommandArgs(mover.Arguments), InitializeMotor, _cameras);

        // Several cameras are combined as the first <cameras> element's mode says.
        var mode = selected.Count > 1 ? MultiCamera.MultiCameraSetting.Parse(selected[0].Arguments["CameraMode"]).Mode : MultiCamera.MultiCameraMode.None;
        if (MultiCamera.IsMulti(mode))
        {
            _multiCamera = MultiCamera.Create(this, mode, _cameras, _motors.FirstOrDefault());
        }
    }

    /// <summary>
    /// The typed values of a camera's settings that the workspace gives.
    /// </summary>
    private static void ApplySettings(ICamera camera, MultiCameraSettings.CameraSetting setting)
    {
        camera.CameraId = int.Parse(setting.Arguments["CameraId"]);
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
        _eventServer = new LineServer(Settings.EventPort);
        _commandServer = new LineServer(Settings.CommandPort, (line, client) => HandleLine(line, client));
        SendEvent(CodedMessage.BreezeRuntimeStarted, "Runtime started");
    }

    /// <summary>
    /// Without an id: the combined camera when the workspace has several, else the first.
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

    public void SendEvent(string message, string eventName = "InitializationEvent", int eventCode = 6001, bool shouldLog = true)
    {
        if (shouldLog)
        {
            Logger.Info($"{eventName} ({eventCode}): {message}");
        }

        _eventServer?.Send(JsonConvert.SerializeObject(new { Name = eventName, Code = eventCode, Message = message }));
    }

    private void SendEvent(CodedMessage codedMessage, string message, bool shouldLog = true) =>
        SendEvent(message ?? codedMessage.Message, codedMessage.Name, codedMessage.Code, shouldLog);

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
        motor.EventBus = (type, json) => SendEvent(json, type, CodedMessage.MotorRuntimeEvent.Code, false);
        motor.StartEventPublication();
        _motors[deviceName] = motor;
    }

    private void HandleLine(string line, LineClient client)
    {
        object id = null;
        try
        {
            var args = new CommandArgs(line, client, e => SendError(client, id, e), BreezeProgressImpl.CreateEmpty());
            id = args.GetValueOrNull("Id");
            var result = Execute(args.GetValueOrThrowException("Command"), args);
            client.Send(JsonConvert.SerializeObject(new { Id = id, Success = true, Result = result }));
        }
        catch (Exception e)
        {
            SendError(client, id, e);
        }
    }

    private void SendError(LineClient client, object id, Exception exception)
    {
        Logger.Error(exception);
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
        var camera = GetCamera(args.IsSet("CameraId") ? args.GetValueInt("CameraId", 0) : null);
        switch (command)
        {
            case "LoadWorkflow":
                return LoadWorkflow(camera, args);
            case "TakeDarkReference":
                TakeAndSetDarkReference(camera, args.ProgressManager);
                return null;
            case "TakeWhiteReference":
                GetApi(camera.CameraId).ReferenceHandler.TakeWhiteReference(args.ProgressManager, camera, ReferenceHandler.ReferenceAction.Take);
                return null;
            case "StartPrediction":
                StartPrediction(camera, args);
                return null;
            case "StopPrediction":
                StopPrediction();
                return null;
            case "GetProperty":
                return GetProperties(camera, args.GetValueOrNull("Name"));
            case "SetProperty":
                var (property, value) = args.GetPropertyValue(camera);
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property.SetValue(camera, type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                return property.GetValue(camera);
            case "GetAvailableDevices":
                return DeviceTable.GetAvailableDevices(args.GetValueOrThrowException("DeviceName"), args);
            case "Train":
                return new TrainHandler(JsonConvert.DeserializeObject<TrainCommand>(args.JsonLine)).Perform(args.ProgressManager, BreezeRuntimeUtil.GetVersionStr());
            case "MoveMotor":
                // A motor that no sample mover created starts on its first move, with the command's own arguments.
                var deviceName = args.GetValueOrThrowException("DeviceName");
                InitializeMotor(args, deviceName);
                var motor = _motors[deviceName];
                motor.Move(args.GetValueOrThrowException<float>("Destination"), args.GetValue("DriveMode", "Absolute").ToEnum(MotorDriveMode.Absolute),
                    args.GetValue("Direction", "Forward").ToEnum(MotorDirection.Forward), args.GetValueFloat("Speed", 10f), new Time.Seconds(args.GetValueInt("TimeOut", 30)));
                return motor.Position;
            default:
                throw new CodedException(CodedMessage.GeneralCommandError, $"Unknown command: {command}");
        }
    }

    private BreezeApi GetApi(int cameraId)
    {
        lock (_apis)
        {
            if (!_apis.TryGetValue(cameraId, out var api))
            {
                var license = new BreezeLicense();
                Action<Exception> onError = e => SendEvent(CodedMessage.GeneralError, e.Message);
                // The handler reads frames from the running prediction when an action takes a reference.
                api = new BreezeApi(license, onError, evaluation => OnObjectFound(cameraId, evaluation))
                {
                    ReferenceHandler = new ReferenceHandler(license, _measurementSettings, onError, type =>
                    {
                        SendEvent(type == SpectralReference.ReferenceType.Dark ? CodedMessage.DarkReferenceOutdated : CodedMessage.WhiteReferenceOutdated, cameraId.ToString());
                        return true;
                    }, _reader, _workspace)
                };
                api.ReferenceHandler.Start();
                _apis[cameraId] = api;
            }

            return api;
        }
    }

    private string LoadWorkflow(ICamera camera, CommandArgs args)
    {
        var command = JsonConvert.DeserializeObject<LoadWorkflowCommand>(args.JsonLine);
        return LoadWorkflow(args.GetValueOrThrowException("FilePath"), new WorkflowInfo(camera, command, _motors));
    }

    /// <summary>
    /// Loads a workflow file (relative to the workspace) for the workflow info's camera.
    /// </summary>
    public string LoadWorkflow(string filePath, WorkflowInfo info)
    {
        var api = GetApi(info.CameraId);
        var workflow = api.LoadWorkflow(Path.Combine(_workspace.WsPath, filePath), info, info.FieldOfView.Value,
            info.LineWidth.Value, info.BandCount.Value, info.BandNames, info.RgbBands, info.MaxSignal.Value);
        // Loading clears the references; the camera's latest ones in the workspace are set again.
        api.ReferenceHandler.SetAllReferencesFromLatestFiles(info.Camera);
        _segmentationLevels[info.CameraId] = workflow.SegmentationLevel;
        SendEvent(CodedMessage.WorkflowLoaded, workflow.Name);
        return workflow.Name;
    }

    private void StartPrediction(ICamera camera, CommandArgs args)
    {
        var api = GetApi(camera.CameraId);
        if (!_prediction.IsCompleted)
        {
            throw new CodedException(CodedMessage.GeneralCommandError, "Prediction is already running");
        }

        if (!_segmentationLevels.ContainsKey(camera.CameraId))
        {
            throw new CodedException(CodedMessage.WorkflowNotLoaded);
        }

        api.ReferenceHandler.State = ReferenceHandler.RuntimeState.Predicting;
        // A failed capture has already been sent as an error event; either way the handler is idle again.
        _prediction = _reader.CaptureFrames(camera, args.GetValueInt("FrameCount", -1), false, frame => PredictFrame(api, frame),
                () => api.StopAndWaitUntilFinished(true), e => SendEvent(CodedMessage.GeneralError, e.Message))
            .ContinueWith(_ => api.ReferenceHandler.State = ReferenceHandler.RuntimeState.Idle);
    }

    /// <summary>
    /// An evaluation's failure comes back from the next frame; it is sent to the client, as camera
    /// drivers may only log what their frame callback throws.
    /// </summary>
    private void PredictFrame(BreezeApi api, RawFrame frame)
    {
        try
        {
            api.PredictFrame(frame);
        }
        catch (Exception e)
        {
            SendEvent(CodedMessage.GeneralError, e.Message);
            throw;
        }
    }

    private void StopPrediction()
    {
        if (!_prediction.IsCompleted)
        {
            _reader.StopReadFrames();
        }

        _prediction.Wait();
    }

    private void OnObjectFound(int cameraId, WorkflowEvaluation evaluation)
    {
        var api = _apis[cameraId];
        evaluation.RootSample.ForEachSample(_segmentationLevels[cameraId], api.PredObjectEventSettings.IncludeChildObject, (sample, isChild) =>
            SendEvent(CodedMessage.PredictionObject, new PredictionObject(cameraId, sample, evaluation.FrameAndRefs.Frames, api.DescriptorNodes, false, isChild).ToJson(), false));
    }

    private static object GetProperties(ICamera camera, string name)
    {
        if (name != null)
        {
            return PropertyFinder.FindProperty(camera, property => property.Name == name, name).GetValue(camera);
        }

        var properties = new SortedDictionary<string, object>();
        foreach (var property in camera.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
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
        StopPrediction();
        _multiCamera?.Dispose();
        _commandServer?.Dispose();
        _eventServer?.Dispose();
        foreach (var api in _apis.Values)
        {
            api.ReferenceHandler.CleanUp();
            api.Dispose();
        }

        foreach (var camera in _cameras.OfType<IDisposable>())
        {
            camera.Dispose();
        }

        _motors.Dispose();
    }
}
