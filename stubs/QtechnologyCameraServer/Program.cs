// Stand-in for a Qtechnology hyperspectral camera: runs QtechnologyCameraServer on 127.0.0.1
// (HTTP API on port 5000, frame stream on port 12345) until Ctrl+C.
using Jallavia.Stubs.Qtechnology;

using var server = new QtechnologyCameraServer();
server.Start();
Console.WriteLine($"Qtechnology camera stand-in on http://127.0.0.1:{QtechnologyCameraServer.HttpPort}/, frame stream on port {QtechnologyCameraServer.StreamPort}. Ctrl+C stops it.");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
