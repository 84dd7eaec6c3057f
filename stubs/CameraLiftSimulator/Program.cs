// Stand-in for the ZalneTia camera lift's Modbus motor controller: opens a pseudo-terminal, links it
// as COM3 in the working folder (the port ZalneTiaCameraLiftModbusMotor opens; "--link NAME" gives
// another name), prints its path and answers the Modbus requests on it until Ctrl+C.
using Jallavia.Stubs.CameraLift;

var link = Array.IndexOf(args, "--link") is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : "COM3";
using var lift = new CameraLiftSimulator(link);
Console.WriteLine($"{lift.LinkPath} -> {lift.PortPath}");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
