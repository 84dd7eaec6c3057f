// Stand-in for the motor controller of the ZalneTia camera lift on a Modbus RTU serial line (unit 1),
// not the vendor's firmware. It opens a pseudo-terminal (PortPath, e.g. /dev/pts/3), optionally links
// it under a port name (e.g. COM3, which .NET opens on Linux as a file in the working folder), and
// answers the requests that SerialModbusClient sends: write single register (0x06) to the control
// registers, write single coil (0x05) start (8192) and stop (8193), and read input register (0x04)
// 0x5012, the motor current in mA. After the start coil the lift runs at the speed register's rpm
// (at most the maximum speed register's), up when the direction register holds 2 and down
// otherwise, until the stop coil or the end of its travel; it draws current while it runs. Other
// addresses get exception 2, other functions exception 1; a frame with a bad checksum gets no answer.

namespace Jallavia.Stubs.CameraLift;

public sealed class CameraLiftSimulator : IDisposable
{
    private const byte Unit = 1;
    private const ushort RegMaxSpeed = 0x500A, RegSpeed = 0x500B, RegDirection = 0x500E, RegCurrentDraw = 0x5012;
    private const ushort CoilStart = 8192, CoilStop = 8193;

    /// <summary>Control mode, continuous rotation, maximum speed, speed, direction, hall sensors.</summary>
    private readonly Dictionary<ushort, ushort> _registers = new() { [0x5004] = 0, [0x5006] = 0, [RegMaxSpeed] = 0, [RegSpeed] = 0, [RegDirection] = 1, [0x5010] = 1 };

    private readonly PseudoTerminal _terminal;
    private readonly Thread _reader;
    private readonly object _lock = new();
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private volatile bool _disposed;
    private bool _running;
    private double _position;
    private double _updated;

    /// <param name="link">A path (relative to the working folder) to link to the terminal, or null.</param>
    /// <param name="travelRevolutions">Motor revolutions from the bottom end of the lift to the top end.</param>
    public CameraLiftSimulator(string? link = null, double travelRevolutions = 100)
    {
        TravelRevolutions = travelRevolutions;
        _terminal = new PseudoTerminal(link);
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "Camera lift stand-in" };
        _reader.Start();
    }

    public string PortPath => _terminal.PortPath;

    public string? LinkPath => _terminal.LinkPath;

    public double TravelRevolutions { get; }

    /// <summary>Revolutions above the bottom end of the travel.</summary>
    public double Position { get { lock (_lock) { Advance(); return _position; } } }

    public void Dispose()
    {
        _disposed = true;
        _reader.Join(1000);
        _terminal.Dispose();
    }

    /// <summary>Moves the lift on to the present time; it stops at either end of its travel.</summary>
    private void Advance()
    {
        var now = _clock.Elapsed.TotalSeconds;
        if (_running)
        {
            var revolutionsPerSecond = Math.Min(_registers[RegSpeed], _registers[RegMaxSpeed]) / 60.0;
            var up = _registers[RegDirection] == 2;
            _position = Math.Clamp(_position + (up ? 1 : -1) * revolutionsPerSecond * (now - _updated), 0, TravelRevolutions);
            _running = up ? _position < TravelRevolutions : _position > 0;
        }

        _updated = now;
    }

    /// <summary>Current in mA: a little at rest, more the faster the lift runs.</summary>
    private ushort CurrentDraw() =>
        (ushort)(_running ? 120 + Math.Min(_registers[RegSpeed], _registers[RegMaxSpeed]) / 25 : 15);

    private void ReadLoop()
    {
        var buffer = new byte[256];
        var received = new List<byte>();
        while (!_disposed)
        {
            var n = _terminal.Read(buffer);
            received.AddRange(buffer[..n]);
            // Every request of the three functions is 8 bytes: unit, function, address, value, CRC.
            while (received.Count >= 8)
            {
                var frame = received.GetRange(0, 8).ToArray();
                if (!WithCrc(frame[..6]).SequenceEqual(frame))
                {
                    received.RemoveAt(0);
                    continue;
                }

                received.RemoveRange(0, 8);
                if (frame[0] != Unit) continue;
                var response = Answer(frame[1], (ushort)((frame[2] << 8) | frame[3]), (ushort)((frame[4] << 8) | frame[5]), frame);
                _terminal.Write(response, response.Length);
            }
        }
    }

    private byte[] Answer(byte function, ushort address, ushort value, byte[] request)
    {
        lock (_lock)
        {
            Advance();
            switch (function)
            {
                case 0x06 when _registers.ContainsKey(address):
                    _registers[address] = value;
                    return request;
                case 0x05 when address is CoilStart or CoilStop && value is 0xFF00 or 0x0000:
                    if (value == 0xFF00) _running = address == CoilStart;
                    Advance();
                    return request;
                case 0x04 when address == RegCurrentDraw && value == 1:
                    var current = CurrentDraw();
                    return WithCrc([Unit, function, 2, (byte)(current >> 8), (byte)current]);
                case 0x04 or 0x05 or 0x06:
                    return WithCrc([Unit, (byte)(function | 0x80), 2]);
                default:
                    return WithCrc([Unit, (byte)(function | 0x80), 1]);
            }
        }
    }

    /// <summary>The message followed by its Modbus CRC-16 (polynomial 0xA001, low byte first).</summary>
    private static byte[] WithCrc(byte[] message)
    {
        ushort crc = 0xFFFF;
        foreach (var b in message)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }

        return [.. message, (byte)crc, (byte)(crc >> 8)];
    }
}
