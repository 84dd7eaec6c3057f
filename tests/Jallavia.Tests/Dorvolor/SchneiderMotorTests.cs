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
}
