/*
 * Adapts a serial-connected Schneider motor to the MotorDriver interface for a sample tray.
 * Initialize must run before any other call: it creates and connects the motor, records the port
 * actually used, reads the steps-per-millimetre factor, and programs the device when asked to or
 * when it reports being unprogrammed. Move, Scan and Demo then delegate to the motor and pass that
 * factor along, while Stop and Dispose halt or release it.
 */
using System;
using NLog;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Devices.Serial;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.Dorvolor.SchneiderMotor;

public class SchneiderMotorTray : MotorDriver
{
    private SchneiderMotor motor;

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Handed to every homing, move, scan and demo call on the motor; it is 5000 when the
    /// TrayStepsPerMillimeter argument is absent.
    /// </summary>
    private int trayStepsPerMillimeter;
    private string _name;

    public override void Dispose()
    {
        // The null-conditional call lets Dispose run before Initialize or twice without throwing.
        motor?.Disconnect();
        motor = null;
    }

    public override string GetName()
    {
        return _name;
    }

    public override void Initialize(CommandArgs arguments)
    {
        motor = new SchneiderMotor();
        var progress = arguments.ProgressManager;
        _name = arguments.GetValue("Name", "Dorvolor Sample Mover");
        var port = arguments.GetValue("SerialPort", -1);
        trayStepsPerMillimeter = arguments.GetValue("TrayStepsPerMillimeter", 5000);
        var reprogram = arguments.GetValueBool("Reprogram");
        // The default port of -1 turns on port scanning, so the requested name becomes "COM-1" and
        // the real port is taken from the Connect result below.
        var usePortScan = port == -1;

        var comPort = motor.Connect(progress, new ComPort {Name = "COM" + port, IsAuto = usePortScan});
        SerialPortName = comPort.Name;

        var program = new SchneiderMotorProgram(motor.GetSerialPort());
        // The programming settings below are only read when a write will happen, either because
        // Reprogram is set or because the device is unprogrammed.
        if (reprogram || !program.IsProgrammed())
        {
            var switchPolarity = arguments.GetValue("SwitchPolarity", 1);
            var im = arguments.GetValue("IM", -1);
            var acceleration = arguments.GetValue("Acceleration", 50000);
            var motorRunCurrent = arguments.GetValue("MotorRunCurrent", 50);
            var motorHoldingCurrent = arguments.GetValue("MotorHoldingCurrent", 40);
            Logger.Info($"Programming motor with values: switchPolarity={switchPolarity}, " +
                        $"im={im}, " +
                        $"acceleration={acceleration}, " +
                        $"motorRunCurrent={motorRunCurrent}, " +
                        $"motorHoldingCurrent={motorHoldingCurrent}");
            program.ProgramDevice(progress, switchPolarity, im, acceleration, motorRunCurrent, motorHoldingCurrent);
        }
    }

    public override void Move(float destination, MotorDriveMode driveMode, MotorDirection direction, float speed,
        Time timeout)
    {
        if (driveMode.Equals(MotorDriveMode.Home))
        {
            // Homing returns early, so destination, direction and timeout are not used in this
            // mode.
            motor.PerformHoming(speed, trayStepsPerMillimeter);
            return;
        }

        Logger.Debug($"Tray move timeout: {timeout}");

        // The int cast truncates toward zero, so a destination of 12.9 is sent as 12.
        motor.MoveToSamplePosition(speed, (int) destination, trayStepsPerMillimeter, timeout);
    }

    public override string Scan(ScanDto dto)
    {
        motor.RunScan(dto.MovementSpeed, dto.MaxSpeed, dto.StartLocation, dto.LengthWithMargin, dto.Speed,
            trayStepsPerMillimeter, dto.OnScanStarted, dto.OnScanFinished, dto.Timeout);

        return string.Empty;
    }

    public override void Demo(float startLocation, float length, float speed, float movementSpeed, float maxSpeed,
        Action onScanStarted, Action onScanDemo, Action onScanFinished, Time timeout)
    {
        motor.RunDemo(movementSpeed, maxSpeed, startLocation, length, speed,
            trayStepsPerMillimeter, onScanStarted, onScanFinished);
    }

    public override bool Stop(bool stopDemo = true)
    {
        // The base stop runs before the motor is halted, and the result is true whatever either
        // call does.
        base.Stop(stopDemo);
        motor.Stop();
        return true;
    }

    public override float Position => motor.Position;

    public override float ScanMargin => 0.05f;
}
