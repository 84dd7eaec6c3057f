/*
 * Abstract base for motor drivers: subclasses supply Move and Initialize, and the base builds the
 * scan and demo sequences out of those moves. Events leave the driver as JSON through the EventBus
 * delegate. StartEventPublication starts three background tasks: one polls Position, one turns
 * position changes into "MotorPosition" events, and one drains EventBusChannel. Dispose cancels
 * that shared token and completes both channels, which ends the readers. Stop, Demo and State
 * share the DemoRunning flag and the scan state.
 */
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Jallavia.Hardware.Device.Devices.Motors;

/// <summary>
/// Represents a motor driver interface for controlling a motor's movement and behavior.
/// </summary>
public abstract class MotorDriver : IDisposable
{
    /// <summary>
    /// Cancels the background position monitoring and event publication tasks.
    /// </summary>
    CancellationTokenSource? _motorMonitorCts;

    /// <summary>
    /// Scan is declared equal to Scanning, so the two names are the same value and compare equal.
    /// </summary>
    public enum ScanState
    {
        Idle,
        Scanning,
        Stopped,
        Finished,
        Error,
        Cancelled,
        Scan = Scanning
    }

    /// <summary>
    /// Holds one item and drops the oldest, so a new position overwrites an unread one and the
    /// publisher only ever sees the latest reading.
    /// </summary>
    private readonly Channel<float> _positionChannel = Channel.CreateBounded<float>(
        new BoundedChannelOptions(1) {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true
        }
    );

    public virtual bool IsSpeedReached { get; } = true;

    /// <summary>
    /// Defines the direction of motor
    /// </summary>
    public MotorDirection Direction { get; set; } = MotorDirection.Forward;

    public virtual float MaxSpeedMm { get; } = 1000f;

    public virtual string Type { get; } = "translation";

    #region Abstract Methods

    /// <summary>
    /// Moves the motor to a designated position.
    /// </summary>
    /// <param name="destination">The target position to which the motor should move.</param>
    /// <param name="driveMode">The mode defining how the destination is interpreted (absolute or relative).</param>
    /// <param name="direction">The direction of movement (forward or reverse).</param>
    /// <param name="speed">The speed in mm/s at which the motor should travel.</param>
    /// <param name="timeout">The duration after which the operation times out.</param>
    public abstract void Move(float destination, MotorDriveMode driveMode, MotorDirection direction,
        float speed, Time timeout);

    /// <summary>
    /// Initializes the motor settings based on provided command arguments.
    /// </summary>
    /// <param name="arguments">Parsed command-line arguments with motor configuration options.</param>
    public abstract void Initialize(CommandArgs arguments);

    #endregion

    protected MotorDriver() { }

    public virtual bool IsRunning { get; set; }

    public virtual string SerialPortName { get; set; } = "";

    public virtual float Position { get; }

    /// <summary>
    /// Returns true once Position is at or past startPosition, and publishes "MotorPositionReached"
    /// with the camera id on every true call. A caller that polls will therefore publish once per
    /// poll. Example: start 50.0 and position 49.9 give false and no event.
    /// </summary>
    public virtual bool IsPositionReached(Camera camera, float startPosition)
    {
        if (Position < startPosition) return false;
        
        PublishEvent("MotorPositionReached", camera.CameraId.ToString());
        return true;
    }

    public Guid Id { get; set; }

    public virtual string GetName()
    {
        return GetType().Name;
    }

    public virtual bool SupportVerticalMovement { get; }

    public virtual float MinLength { get; }

    public virtual float MaxLength { get; }

    /// <summary>
    /// Only ProcessEventsAsync reads this channel, so items written before StartEventPublication
    /// wait in the unbounded queue until it runs.
    /// </summary>
    protected readonly Channel<EventData> EventBusChannel = Channel.CreateUnbounded<EventData>(
        new UnboundedChannelOptions {
            SingleReader = true
        }
    );

    protected record EventData(string EventType, string Payload);

    public readonly record struct EventMessage(string Message, string Guid)
    {
        /// <summary>
        /// Fills the Guid field from the driver's Id, so every published message names the driver
        /// that sent it.
        /// </summary>
        public EventMessage(string Message, MotorDriver motorDriver) : this(Message, motorDriver.Id.ToString())
        {
        }

        public string ToJson()
        {
            return JsonSerializer.Serialize(this, EventJsonContext.Default.EventMessage);
        }
    }

    private async Task ProcessEventsAsync(CancellationToken token)
    {
        var reader = EventBusChannel.Reader;

        // The loop ends when Dispose completes the writer or the token is cancelled.
        await foreach (var item in reader.ReadAllAsync(token))
            PublishEvent(item.EventType, item.Payload);
    }

    protected static MotorDirection ParseDirection(CommandArgs arguments)
    {
        var directionString = arguments.GetValue("Direction", "Forward"); // default forward
        // Exact, case-sensitive comparison: any other text, including "forward", gives Reverse.
        return directionString.Equals("Forward") ? MotorDirection.Forward : MotorDirection.Reverse;
    }

    /// <summary>
    /// Stops the motor's movement.
    /// </summary>
    public virtual bool Stop(bool stopDemo = true)
    {
        // Demo calls Stop(false) between legs so its loop keeps going; the default true also
        // clears DemoRunning, which ends Demo after its current Move returns.
        State         = ScanState.Stopped;
        IsRunning     = false;
        if (stopDemo) DemoRunning = false;
        return true;
    }

    public virtual void Dispose()
    {
        // Nulling the source makes a second Dispose skip the cancel; the TryComplete calls just
        // return false on the second call.
        _motorMonitorCts?.Cancel(true);
        _motorMonitorCts = null;
        _positionChannel.Writer.TryComplete(); // stoppa consuming tasks korrekt
        
        EventBusChannel.Writer.TryComplete();
    }

    public virtual void AddSpecificProperties(MetaDictionary dictionary)
    {
        // Default: do nothing
    }

    public Action<string, string>? EventBus { get; set; }

    protected void PublishEvent(string type, string data)
    {
        // When EventBus is null the event is dropped. Otherwise the payload is wrapped with this
        // driver's Id and serialized.
        var eventMessage = new EventMessage(data, this);
        EventBus?.Invoke(type, eventMessage.ToJson());
    }

    public virtual void SignalMovement()
    {
    }

    /// <summary>
    /// A true result is read by Demo as a reason to send the next leg to the far end.
    /// </summary>
    public virtual bool CheckPositionError(float movementSpeed, Time timeout)
    {
        // Default implementation: no error, do nothing
        return false;
    }

    /// <summary>
    /// The first move goes to the start minus the deceleration distance, clamped to MinLength, at
    /// MovementSpeed. The second goes at Speed past the scanned length by the acceleration
    /// distance. Example: StartLocation 100, LengthWithMargin 50, CalcDistance (10, 5), MinLength 0
    /// gives an approach to 90 and a scan move to 155. The CheckPositionError result is not used,
    /// and the method returns an empty string.
    /// </summary>
    public virtual string Scan(ScanDto options)
    {
        var (decelerLength, acelerationLength) = CalcDistance(options.Speed);

        CheckPositionError(options.MovementSpeed, options.Timeout);

        var accStart = Math.Max(MinLength, options.StartLocation - decelerLength);
        Move(accStart, MotorDriveMode.Absolute, Direction, options.MovementSpeed, options.Timeout);

        options.OnScanStarted();

        Move(options.StartLocation + options.LengthWithMargin + acelerationLength, MotorDriveMode.Absolute, Direction, options.Speed,
            options.Timeout);

        options.OnScanFinished();

        return "";
    }

    public record ScanDto(
        string Mode,
        float StartLocation,
        float LengthWithMargin,
        float LengthUnadjusted,
        float Speed,
        float MovementSpeed,
        float MaxSpeed,
        Action OnScanStarted,
        Action OnScanFinished,
        Jallavia.Hardware.Device.Util.Time Timeout,
        IReadOnlyList<int> CameraIds,
        IRuntime Runtime,
        Func<StartCameraArguments, ManualResetEventSlim>? StartSpecificCameraByCameraId = null,
        IBreezeProgress? Progress = null,
        int[]? FrameCounts = null,
        bool DisableWaits = false
    );

    public record StartCameraArguments(int CameraId, int FrameCount, bool SkipOnCaptureFinishedAdding = false);

    public bool DemoRunning { get; set; }
    public int DemoLoops    { get; private set; }

    /// <summary>
    /// Blocks the caller. After moving to startLocation it alternates legs to startLocation +
    /// length and back at speed until DemoRunning turns false from outside.
    /// </summary>
    public virtual void Demo(
        float startLocation,
        float length,
        float speed,
        float movementSpeed,
        float maxSpeed,
        Action onScanStarted,
        Action onScanDemo,
        Action onScanFinished,
        Time timeout)
    {
        CheckPositionError(movementSpeed, timeout);

        Move(startLocation, MotorDriveMode.Absolute, Direction, movementSpeed, timeout);

        onScanStarted();

        // Starting at true makes the first leg go to the far end.
        var side = true;
        DemoRunning = true;
        DemoLoops   = 0;
        while (DemoRunning)
        {
            if (CheckPositionError(movementSpeed, timeout)) side = true;
            Move(startLocation + (side ? length : 0), MotorDriveMode.Absolute, Direction, speed, timeout);

            if (DemoRunning)
            {
                // Each finished leg flips the target; onScanDemo runs only after the leg back to
                // startLocation. DemoLoops also counts the leg during which DemoRunning was
                // cleared.
                side = !side;
                Stop(false);
                if (side) onScanDemo();
            }

            DemoLoops++;
        }

        onScanFinished();
    }

    public virtual float ScanMargin => 0.1f;

    /// <summary>
    /// Zero distances by default, so the base Scan approaches exactly StartLocation and stops
    /// exactly at its end.
    /// </summary>
    public virtual (float decellerate, float accelerate) CalcDistance(float scanningSpeed) => (0, 0);

    public ScanState State { get; set; }

    public virtual Time    DefaultScanTimeOut => new Time.Minutes(1);

    /// <summary>
    /// The three tasks share one token, so Dispose stops all of them together.
    /// </summary>
    public void StartEventPublication()
    {
        _motorMonitorCts = new CancellationTokenSource();
        var token = _motorMonitorCts.Token;

        _ = Task.Run(() => MonitorPositionAsync(token), token);
        _ = Task.Run(() => ProcessPositionEventsAsync(token), token);
        _ = Task.Run(() => ProcessEventsAsync(token), token);
    }

    private async Task MonitorPositionAsync(CancellationToken token)
    {
        float lastKnownPosition = Position;
        // The first reading is written without a check, so listeners get a position even when the
        // motor never moves.
        _positionChannel.Writer.TryWrite(lastKnownPosition);

        while (!token.IsCancellationRequested)
        {
            var readPosition = Position;
            // Polls every 200 ms and forwards only changes above 0.01, so jitter smaller than that
            // raises no events.
            if (Math.Abs(readPosition - lastKnownPosition) > 0.01f)
            {
                lastKnownPosition = readPosition;
                _positionChannel.Writer.TryWrite(readPosition);
            }

            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(200), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ProcessPositionEventsAsync(CancellationToken token)
    {
        var reader = _positionChannel.Reader;
        try
        {
            // WaitToReadAsync returns false once Dispose completes the channel; the inner loop
            // drains whatever is buffered.
            while (await reader.WaitToReadAsync(token))
            {
                while (reader.TryRead(out var pos))
                {
                    // Invariant culture keeps '.' as the decimal separator whatever the locale, so
                    // 12.5 becomes "12.5".
                    string json = pos.ToString(CultureInfo.InvariantCulture);
                    PublishEvent("MotorPosition", json);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public virtual void PreCaptureWarmup(IBreezeProgress argsProgressManager, ICamera camera)
    {
        // By default warmup is left entirely to the camera.
        camera.PreCaptureWarmup(argsProgressManager);
    }
}
