// Stand-in for a Schneider IPOS stepper motor: opens a pseudo-terminal, prints its path and answers
// the motor protocol on it until Ctrl+C. Argument "--unprogrammed" starts it without the motor
// programs, as a new chip; "--link COM7" also links the terminal as COM7 in the working folder, the
// port that SchneiderMotorTray opens for SerialPort 7.
using Jallavia.Stubs.SchneiderMotor;

var link = Array.IndexOf(args, "--link") is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;
using var motor = new SchneiderMotorSimulator(programmed: !args.Contains("--unprogrammed"), link: link);
Console.WriteLine(link == null ? motor.PortPath : $"{motor.LinkPath} -> {motor.PortPath}");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
