using Jallavia.Hardware.Device.Devices.Serial;
using Jallavia.Hardware.Dorvolor.SchneiderMotor;
using Jallavia.Stubs.SchneiderMotor;
using Xunit;
using static Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Tests.Dorvolor;

/// <summary>
/// The tray motor over a pseudo-terminal that the Schneider stand-in answers on
/// (stubs/SchneiderMotorSimulator). The stand-in sends its lines in small pieces, as a 9600 baud
/// line does. Homing and moves to a sample position go through the runtime (018 RuntimeMotorTests.cs).
/// </summary>
public class SchneiderMotorTests
{
    private const int StepsPerMm = 1000;

    [Fact]
    public void Motor_FindsLengthAndScansWithCallbacks()
    {
        using var standIn = new SchneiderMotorSimulator(programmed: true, startPosition: -20_000, travelSteps: 150_000);
        var motor = new SchneiderMotor();
        motor.Connect(null, new ComPort(standIn.PortPath));
        try
        {
            // The chip travels to the far end and prints PZ, its position there.
            Assert.Equal(150, motor.FindLength(100, StepsPerMm));

            var events = new List<string>();
            motor.RunScan(200, 200, 20, 30, 100, StepsPerMm, () => events.Add("started"), () => events.Add("finished"), new Seconds(10));
            Assert.Equal(["started", "finished"], events);
            // Parked one step before the scan end (PB).
            Assert.Equal(-50 * StepsPerMm + 1, standIn.Position);
        }
        finally
        {
            motor.Disconnect();
        }
    }

    /// <summary>
    /// Two callers wait on the port for the FOCUS line. While the first waiter handles it, a third
    /// caller registers its own waiter; the second waiter still sees the line.
    /// </summary>
    [Fact]
    public void Port_EveryWaiterSeesALineWhileAnotherCallerRegisters()
    {
        // The focus move from -90 000 steps to FO=0 at V4=30 000 steps/s prints FOCUS after 3 s.
        using var standIn = new SchneiderMotorSimulator(programmed: true, startPosition: -90_000);
        var port = new SchneiderMotorPort(new ComPort(standIn.PortPath));
        try
        {
            var firstRegistered = new ManualResetEventSlim();
            var third = false;
            Thread? register = null;
            // Each caller runs on a thread of its own, so a busy thread pool cannot start one late.
            var first = Task.Factory.StartNew(() => port.SendAndAwaitLine("EX 750", line =>
            {
                firstRegistered.Set();
                if (!line.Contains("FOCUS")) return false;
                register = new Thread(() => third = port.SendAndAwaitLine("PR ER", _ => true, new Seconds(5)));
                register.Start();
                Thread.Sleep(300); // time for the third caller to register
                return true;
            }, new Seconds(10)), TaskCreationOptions.LongRunning);
            Assert.True(firstRegistered.Wait(5000));
            var second = Task.Factory.StartNew(() => port.SendAndAwaitLine("PR UM", line => line.Contains("FOCUS"), new Seconds(10)), TaskCreationOptions.LongRunning);

            Assert.True(first.Result);
            Assert.True(second.Result);
            register!.Join();
            Assert.True(third);
        }
        finally
        {
            port.Close();
        }
    }
}
