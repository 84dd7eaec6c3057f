using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.Jallavia;
using Xunit;

namespace Jallavia.Tests.Jallavia;

public class SmciMotorTests
{
    private static IxvaniaInspectorHeightMotor CreateHeightMotor()
    {
        var motor = new IxvaniaInspectorHeightMotor();
        motor.Initialize(new CommandArgs(new Dictionary<string, object> { ["SerialPort"] = 3 }));
        return motor;
    }

    [Fact]
    public void HeightMotor_MovesRelativeThenAbsoluteAndStops()
    {
        using var motor = CreateHeightMotor();
        Time timeout = new Time.Seconds(10);

        // 1 mm to the right is 200 steps at 1500 steps/s; Move blocks until the driver is ready.
        motor.Move(1f, MotorDriveMode.Relative, MotorDirection.Right, motor.Speed, timeout);
        Assert.Equal(1f, motor.Position);
        Assert.False(motor.IsRunning);

        motor.Move(0.5f, MotorDriveMode.Relative, MotorDirection.Left, motor.Speed, timeout);
        Assert.Equal(0.5f, motor.Position);

        motor.Move(2.5f, MotorDriveMode.AbsoluteMove, MotorDirection.Right, motor.Speed, timeout);
        Assert.Equal(2.5f, motor.Position);
        var metadata = new MetaDictionary();
        motor.AddSpecificProperties(metadata);
        Assert.Equal("2.5", metadata.GetValue("Height"));

        // A long move (40 mm, about 5 s) is cut short by Stop from another thread.
        // A thread of its own, so a thread pool busy with other tests can't hold the move back.
        var move = Task.Factory.StartNew(() => motor.Move(40f, MotorDriveMode.Relative, MotorDirection.Right, motor.Speed, timeout),
            TaskCreationOptions.LongRunning);
        Assert.True(SpinWait.SpinUntil(() => motor.IsRunning, 5000));
        Thread.Sleep(300);
        Assert.True(motor.Stop());
        Assert.True(move.Wait(TimeSpan.FromSeconds(2)));
        var stoppedAt = motor.Position;
        Assert.InRange(stoppedAt, 2.6f, 20f);
        Thread.Sleep(200);
        Assert.Equal(stoppedAt, motor.Position);
        Assert.False(motor.IsRunning);

        // A Stop while no move runs leaves nothing behind: the next Move still runs to its end.
        Assert.True(motor.Stop());
        motor.Move(1f, MotorDriveMode.Relative, MotorDirection.Right, motor.Speed, timeout);
        Assert.Equal(stoppedAt + 1f, motor.Position, 3);
    }

    [Fact]
    public void HeightMotor_RefusesHomingToTheRightAndUnknownModes()
    {
        using var motor = CreateHeightMotor();
        Time timeout = new Time.Seconds(5);

        Assert.Throws<InvalidOperationException>(() =>
            motor.Move(0f, MotorDriveMode.Homing, MotorDirection.Right, motor.Speed, timeout));
        Assert.Throws<InvalidOperationException>(() =>
            motor.Move(1f, MotorDriveMode.Continuous, MotorDirection.Right, motor.Speed, timeout));
        Assert.Throws<InvalidOperationException>(() =>
            motor.Move(1f, MotorDriveMode.Relative, MotorDirection.NotSet, motor.Speed, timeout));
        Assert.Equal(0f, motor.Position);

        // Without a serial port the motor cannot be set up.
        Assert.Throws<Exception>(() => new IxvaniaInspectorHeightMotor().Initialize(new CommandArgs()));
    }
}
