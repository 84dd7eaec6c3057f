/*
 * Controls a camera lift motor over serial Modbus: Initialize opens the client and writes the
 * configuration registers, Move writes a direction register and a start coil and then polls, and
 * Stop writes a stop coil. Running is inferred from the current draw exceeding a configurable
 * limit, not read from the controller. Initialize must run before Move, IsRunning or Stop, because
 * it creates the client they all use. The nested wrapper adapts the motor to a stage interface and
 * owns its own motor instance.
 */
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Devices.Serial;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.ZalneTia;

public sealed class ZalneTiaCameraLiftModbusMotor : MotorDriver
{
    private bool _isRunning;
    public override bool SupportVerticalMovement => true;

    private SerialModbusClient _modbusClient;
    /// <summary>
    /// The default of 160 applies only until Initialize replaces it with the IsRunningLimit
    /// argument.
    /// </summary>
    private int _milliAmperesLimit = 160;

    private const ushort RegControlMode = 0x5004;
    private const ushort RegContRotation = 0x5006;
    private const ushort RegMaxSpeed = 0x500A;
    private const ushort RegSpeed = 0x500B;
    private const ushort RegDirection = 0x500E;
    private const ushort RegHallSensors = 0x5010;

    private const ushort CoilStart = 8192;
    private const ushort CoilStop = 8193;

    public override void Initialize(CommandArgs arguments)
    {
        // The port comes from the ComPort argument, falling back to COM3, at 115200 baud.
        _modbusClient = new SerialModbusClient(arguments.GetValue("ComPort", "COM3"), 115200, 1);

        // Configuration
        _modbusClient.WriteSingleRegisterAsync(RegControlMode, 1).GetAwaiter().GetResult();
        _modbusClient.WriteSingleRegisterAsync(RegContRotation, 1).GetAwaiter().GetResult();
        _modbusClient.WriteSingleRegisterAsync(RegHallSensors, 0).GetAwaiter().GetResult(); // No hall
        _modbusClient.WriteSingleRegisterAsync(RegMaxSpeed, 5000).GetAwaiter().GetResult();
        _modbusClient.WriteSingleRegisterAsync(RegSpeed, 5000).GetAwaiter().GetResult(); // Default speed

        _milliAmperesLimit = arguments.GetValueInt("IsRunningLimit", 160);
    }

    public override void Move(float destination, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
    {
        // Up maps to 2, and every other direction maps to 1.
        ushort dirVal = direction == MotorDirection.Up ? (ushort)2 : (ushort)1;
        _modbusClient.WriteSingleRegisterAsync(RegDirection, dirVal).GetAwaiter().GetResult();

        _modbusClient.WriteSingleCoilAsync(CoilStart, true).GetAwaiter().GetResult();
        // The state is set to Scanning before waiting and is not reset in this method. The results
        // of both waits below are discarded.
        State = ScanState.Scanning;

        // wait until started
        ThreadUtil.AwaitAndReturn(() => IsRunning, new Time.Seconds(1), new Time.Seconds(3));
        // wait until stopped
        ThreadUtil.AwaitAndReturn(() => !IsRunning, new Time.Seconds(1), timeout);
    }

    public override bool IsRunning
    {
        get
        {
            // Each read queries the client afresh, and the comparison is strict: with a limit of
            // 160, a draw of 200 gives true, while a draw of exactly 160 gives false.
            return _modbusClient.GetCurrentDrawMilliamperes() > _milliAmperesLimit;
        }
        set => _isRunning = value;
    }

    public override bool Stop(bool stopDemo = true)
    {
        // The stop coil is written first, and the result of base.Stop is returned.
        _modbusClient.WriteSingleCoilAsync(CoilStop, true).GetAwaiter().GetResult();
        return base.Stop(stopDemo);
    }

    public override void Dispose()
    {
        base.Dispose();
        _modbusClient.Dispose();
    }

    public override string GetName() => "ZalneTia Camera Lift";

    public class ZalneTiaStageModbusWrapper : ZalneTiaStageWrapper
    {
        private readonly ZalneTiaCameraLiftModbusMotor _liftMotor;

        public ZalneTiaStageModbusWrapper(zalnetia.Stage stage, string type, CommandArgs args) : base(stage, type)
        {
            // Each wrapper creates and initializes a separate motor from the given arguments,
            // which also opens its own serial client.
            _liftMotor = new ZalneTiaCameraLiftModbusMotor();
            _liftMotor.Initialize(args);
        }

        public override bool IsRunning => _liftMotor.IsRunning;
        /// <summary>
        /// Speed is reported as reached whenever the current-draw test reports running.
        /// </summary>
        public override bool IsSpeedReached => _liftMotor.IsRunning;

        public override void Move(float location, MotorDriveMode driveMode, float speed)
        {
            // The wrapper always moves Up with a fifteen-second timeout, whatever location is
            // requested.
            _liftMotor.Move(location, driveMode, MotorDirection.Up, speed, Time.FifteenSeconds);
        }

        public override bool Stop()
        {
            return _liftMotor.Stop();
        }

        public override void Dispose()
        {
            base.Dispose();
            _liftMotor?.Dispose();
        }
    }
}
