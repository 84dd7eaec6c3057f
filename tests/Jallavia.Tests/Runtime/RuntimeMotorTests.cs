using System.Globalization;
using Jallavia.Stubs.CameraLift;
using Jallavia.Stubs.SchneiderMotor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallavia.Tests.Runtime;

/// <summary>
/// Motors moved by the runtime's MoveMotor command on their stand-ins. The serial stand-ins link their
/// terminals in the working folder under the port names the drivers open, each test under its own.
/// </summary>
public partial class RuntimeTests
{
    /// <summary>
    /// Reads events until a motor reports the position; returns the motor ids that the position events carry.
    /// </summary>
    private static List<string> ReadPositionsUntil(Client events, float position)
    {
        var ids = new List<string>();
        while (true)
        {
            var motorEvent = JObject.Parse((string)events.Next("MotorPosition")["Message"]);
            ids.Add((string)motorEvent["Guid"]);
            if (Math.Abs(float.Parse((string)motorEvent["Message"], CultureInfo.InvariantCulture) - position) < 0.01f) return ids;
        }
    }

    [Fact]
    public void Runtime_MovesTheSmciHeightMotorWithTheCommandsArguments()
    {
        using var runtime = StartRuntime();
        using var commands = new Client(runtime.CommandPort);
        using var events = new Client(runtime.EventPort);

        // No sample mover names the motor: the first move creates it on the command's serial port.
        var move = commands.Send("""{"Id":1,"Command":"MoveMotor","DeviceName":"IxvaniaInspectorHeightMotor","SerialPort":3,"Destination":2.5}""");
        Assert.True((bool)move["Success"], move.ToString());
        Assert.Equal(2.5f, (float)move["Result"]);
        var ids = ReadPositionsUntil(events, 2.5f);
        Assert.NotEqual(Guid.Empty, Guid.Parse(Assert.Single(ids.Distinct())));

        // Without a destination the motor stays where it is.
        var refused = commands.Send("""{"Id":2,"Command":"MoveMotor","DeviceName":"IxvaniaInspectorHeightMotor"}""");
        Assert.False((bool)refused["Success"]);
        Assert.Contains("Destination", (string)refused["Error"]["Message"]);
    }

    [Fact]
    public void Runtime_StartsTheZalneTiaMoverWithTheModbusLiftAndMovesItsMotors()
    {
        var folder = Directory.CreateTempSubdirectory("zalnetia").FullName;
        File.WriteAllLines(Path.Combine(folder, "vnir.set"), ["id=VNIR_1800", "serial=11", "spatial=8", "spectral=5"]);
        // Hardware units are a tenth of a millimetre: the table reaches 500 mm at up to 100 mm/s.
        File.WriteAllText(Path.Combine(folder, "zalnetia_auxiliary.json"), """
            { "stages": [ { "type": "translation", "id": "T1", "min": 0, "max": 50, "max_speed": 10, "acceleration": 100, "deceleration": 100 },
                          { "type": "focus", "id": "F1", "min": 0, "max": 2, "max_speed": 2, "acceleration": 20, "deceleration": 20 },
                          { "type": "white_reference_translation", "id": "W1", "min": 0, "max": 5, "max_speed": 2, "acceleration": 20, "deceleration": 20 },
                          { "type": "lift", "id": "L1", "min": 0, "max": 5, "max_speed": 2, "acceleration": 20, "deceleration": 20 } ] }
            """);
        // The mover's Modbus lift opens COM3, as it is given no other port.
        using var lift = new CameraLiftSimulator("COM3", travelRevolutions: 50);
        using var runtime = StartRuntime($"""
            <cameras selected="ZalneTia"><ZalneTia><type>VNIR_1800</type><setfile>{folder}</setfile></ZalneTia></cameras>
            <sampleMovers selected="zalneTiaStepperTable"><zalneTiaStepperTable/></sampleMovers>
            """);
        using var commands = new Client(runtime.CommandPort);
        using var events = new Client(runtime.EventPort);

        Assert.True((bool)commands.Send("""{"Id":1,"Command":"MoveMotor","DeviceName":"ZalneTiaStepperTableMotor","Destination":30,"Speed":100}""")["Success"]);
        var table = ReadPositionsUntil(events, 30).Last();
        Assert.True((bool)commands.Send("""{"Id":2,"Command":"MoveMotor","DeviceName":"ZalneTiaFocusMotor","Destination":4.5,"Speed":20}""")["Success"]);
        Assert.NotEqual(table, ReadPositionsUntil(events, 4.5f).Last());

        // Beyond the stage's range the stage refuses the move.
        var far = commands.Send("""{"Id":3,"Command":"MoveMotor","DeviceName":"ZalneTiaStepperTableMotor","Destination":900}""");
        Assert.Contains("RETURN_CODE_INVALID_ARGUMENT", (string)far["Error"]["Message"]);

        // Up (the default direction) the lift runs until it stops at the top of its travel.
        Assert.True((bool)commands.Send("""{"Id":4,"Command":"MoveMotor","DeviceName":"ZalneTiaCameraLiftModbusMotor","Destination":0}""")["Success"]);
        Assert.Equal(lift.TravelRevolutions, lift.Position);
    }

    [Fact]
    public void Runtime_HomesAndMovesTheSchneiderTrayOnItsSerialPort()
    {
        // SerialPort 7 is the port COM7, which the stand-in links in the working folder.
        using var tray = new SchneiderMotorSimulator(startPosition: -60_000, link: "COM7");
        using var runtime = StartRuntime();
        using var commands = new Client(runtime.CommandPort);

        var home = commands.Send("""{"Id":1,"Command":"MoveMotor","DeviceName":"SchneiderMotorTray","SerialPort":7,"DriveMode":"Home","Destination":0,"Speed":40}""");
        Assert.True((bool)home["Success"], home.ToString());
        Assert.Equal(0, tray.Position);

        // 40 mm at the tray's 5000 steps per millimetre, away from home.
        Assert.Equal(40f, (float)commands.Send("""{"Id":2,"Command":"MoveMotor","DeviceName":"SchneiderMotorTray","Destination":40,"Speed":40}""")["Result"]);
        Assert.Equal(-200_000, tray.Position);
    }
}
