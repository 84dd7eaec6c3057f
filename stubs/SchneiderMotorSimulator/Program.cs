// Stand-in for a Schneider IPOS stepper motor: opens a pseudo-terminal, prints its path and answers
// the motor protocol on it until Ctrl+C. Argument "--unprogrammed" starts it without the motor
// programs, as a new chip.
using Jallavia.Stubs.SchneiderMotor;

using var motor = new SchneiderMotorSimulator(programmed: !args.Contains("--unprogrammed"));
Console.WriteLine(motor.PortPath);

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
