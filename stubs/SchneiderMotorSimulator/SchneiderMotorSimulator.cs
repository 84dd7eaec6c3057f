// Stand-in for a Schneider IPOS stepper motor controller on a serial line, not the vendor's
// firmware. It opens a pseudo-terminal (PortPath, e.g. /dev/pts/3) and answers the commands that
// Jallavia.Hardware.Dorvolor.SchneiderMotor sends: every command ends in '\r' and is echoed as a
// line ending in "\r\n"; "NAME=value" sets a variable; PR prints text and variables; FD, PG and S
// clear, upload and save the motor programs; EX runs a program (find length, homing, scan, white
// reference, focus, sample position, demo), which moves the position P over time at the variable
// speeds and prints what the uploaded programs print; ESC aborts the running program. It can also
// link the terminal under a port name, e.g. COM7, which .NET opens on Linux as a file in the working
// folder (SchneiderMotorTray opens "COM" + SerialPort).
using System.Globalization;
using System.Text;

namespace Jallavia.Stubs.SchneiderMotor;

public sealed class SchneiderMotorSimulator : IDisposable
{
    /// <summary>Travel of the tray from the home switch (0) to the far end, in (negative) steps.</summary>
    public long TravelSteps { get; }

    private readonly PseudoTerminal _terminal;
    private readonly Thread _reader;
    private readonly object _writeLock = new();
    private readonly object _stateLock = new();
    private readonly Dictionary<string, long> _variables = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _saved = new(StringComparer.OrdinalIgnoreCase);
    private volatile bool _disposed;
    private bool _programming;
    private Thread? _program;
    private volatile bool _abort;
    private double _position;

    /// <param name="link">A path (relative to the working folder) to link to the terminal, or null.</param>
    public SchneiderMotorSimulator(bool programmed = true, long startPosition = -100_000, long travelSteps = 1_000_000, string? link = null)
    {
        TravelSteps = travelSteps;
        _terminal = new PseudoTerminal(link);

        if (programmed)
        {
            SetProgramVariables();
            foreach (var (k, v) in _variables) _saved[k] = v;
        }
        _position = startPosition;
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "Schneider stand-in" };
        _reader.Start();
    }

    /// <summary>Path of the serial port the driver opens, e.g. /dev/pts/3.</summary>
    public string PortPath => _terminal.PortPath;

    public string? LinkPath => _terminal.LinkPath;

    /// <summary>Current position in steps (0 at home, negative towards the far end).</summary>
    public long Position { get { lock (_stateLock) return (long)Math.Round(_position); } }

    public bool IsProgrammed { get { lock (_stateLock) return _saved.TryGetValue("UM", out var v) && v == 5; } }

    /// <summary>Lines received, in order (without the '\r').</summary>
    public List<string> Received { get; } = new();

    public void Dispose()
    {
        _disposed = true;
        _abort = true;
        _reader.Join(1000);
        _terminal.Dispose();
    }

    // ---------------------------------------------------------------- serial line

    private void ReadLoop()
    {
        var buffer = new byte[256];
        var line = new StringBuilder();
        while (!_disposed)
        {
            var n = _terminal.Read(buffer);
            foreach (var c in Encoding.ASCII.GetString(buffer, 0, n))
            {
                if (c == '\r')
                {
                    var command = line.ToString();
                    line.Clear();
                    lock (Received) Received.Add(command);
                    WriteLine(command);
                    try { Execute(command.Trim()); }
                    catch (FormatException) { WriteLine("?"); }
                }
                else if (c != '\n') line.Append(c);
            }
        }
    }

    /// <summary>
    /// Writes the line in pieces of a few bytes, about as fast as 9600 baud carries them, so the
    /// reader sees lines arrive in parts as from a real serial line.
    /// </summary>
    private void WriteLine(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text + "\r\n");
        lock (_writeLock)
            for (var at = 0; at < bytes.Length;)
            {
                var n = _terminal.Write(bytes[at..], Math.Min(4, bytes.Length - at));
                if (n <= 0) return;
                at += n;
                Thread.Sleep(3);
            }
    }

    // ---------------------------------------------------------------- commands

    private void Execute(string command)
    {
        if (command.Contains('\u001b'))
        {
            Abort();
            return;
        }

        lock (_stateLock)
        {
            if (command == "PG") { _programming = false; return; }
            if (command.StartsWith("PG ")) { _programming = true; return; }
            // Program lines are stored on the chip, not run.
            if (_programming) return;

            switch (command)
            {
                case "": return;
                case "FD":
                    _variables.Clear();
                    _saved.Clear();
                    return;
                case "S":
                    foreach (var (k, v) in _variables) _saved[k] = v;
                    return;
            }
        }

        if (command.StartsWith("PR ")) { Print(command[3..].Trim()); return; }
        if (command.StartsWith("EX ")) { Run(command[3..].Trim()); return; }

        var eq = command.IndexOf('=');
        if (eq > 0)
        {
            var name = command[..eq].Trim();
            if (name.StartsWith("VA ")) name = name[3..].Trim();
            var text = command[(eq + 1)..].Split(',')[0].Trim();
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                lock (_stateLock) _variables[name] = value;
        }
    }

    /// <summary>PR with quoted text and variable names, e.g. PR "version: "UM or PR PZ.</summary>
    private void Print(string what)
    {
        var output = new StringBuilder();
        for (var i = 0; i < what.Length;)
        {
            if (what[i] == '"')
            {
                var end = what.IndexOf('"', i + 1);
                if (end < 0) end = what.Length;
                output.Append(what, i + 1, end - i - 1);
                i = end + 1;
            }
            else
            {
                var end = what.IndexOf('"', i);
                if (end < 0) end = what.Length;
                var name = what[i..end].Trim();
                if (name.Length > 0) output.Append(Variable(name));
                i = end;
            }
        }
        WriteLine(output.ToString());
    }

    private long Variable(string name)
    {
        lock (_stateLock)
        {
            if (name.Equals("P", StringComparison.OrdinalIgnoreCase)) return (long)Math.Round(_position);
            if (name.Equals("ER", StringComparison.OrdinalIgnoreCase)) return 0;
            return _variables.GetValueOrDefault(name);
        }
    }

    private void Abort()
    {
        _abort = true;
        _program?.Join(1000);
    }

    private void Run(string label)
    {
        Action? program = label switch
        {
            "100" or "SI" => FindLength,
            "300" or "SU" => Homing,
            "500" or "F1" => Scan,
            "700" => () => MoveAndPrint("WH", "WHITE"),
            "750" => () => MoveAndPrint("FO", "FOCUS"),
            "800" => () => MoveAndPrint("SP", "SAMPLE"),
            "900" or "DM" => Demo,
            _ => null
        };
        // Without saved programs the chip does not know the label.
        if (program == null || !IsProgrammed)
        {
            WriteLine("?");
            return;
        }

        Abort();
        _abort = false;
        _program = new Thread(() => program()) { IsBackground = true, Name = "Schneider program " + label };
        _program.Start();
    }

    // ---------------------------------------------------------------- programs

    private void FindLength()
    {
        if (!MoveTo(-TravelSteps, Variable("V3"))) return;
        lock (_stateLock) _variables["PZ"] = (long)Math.Round(_position);
        if (!MoveTo(0, Variable("V1"))) return;
        WriteLine("FINDLENGTH");
    }

    private void Homing()
    {
        // Runs to the home switch at 0, which then becomes the zero position.
        if (!MoveTo(0, Variable("V3"))) return;
        lock (_stateLock) _position = 0;
        WriteLine("HOMING");
    }

    private void MoveAndPrint(string target, string done)
    {
        if (MoveTo(Variable(target), Variable("V4")))
            WriteLine(done);
    }

    /// <summary>To PA at V1, then towards P3 at V2 printing P1 and P2 when passed; after P2 back to PB at V1.</summary>
    private void Scan()
    {
        if (!MoveTo(Variable("PA"), Variable("V1"))) return;
        var passedP1 = false;
        var reachedP2 = MoveTo(Variable("P3"), Variable("V2"), position =>
        {
            if (!passedP1 && Passed(position, Variable("PA"), Variable("P1")))
            {
                passedP1 = true;
                WriteLine("P1");
            }
            if (passedP1 && Passed(position, Variable("PA"), Variable("P2")))
            {
                WriteLine("P2");
                return true;
            }
            return false;
        });
        if (!reachedP2 || _abort) return;
        if (MoveTo(Variable("PB"), Variable("V1")))
            WriteLine("PB");
    }

    private void Demo()
    {
        if (!MoveTo(Variable("PA"), Variable("V1"))) return;
        while (MoveTo(Variable("P3"), Variable("V2")) && MoveTo(Variable("PA"), Variable("V2"))) { }
    }

    private static bool Passed(double position, long from, long point) =>
        from >= point ? position <= point : position >= point;

    /// <summary>
    /// Moves at speed steps/s in 5 ms ticks until the target is reached (true), the program is
    /// aborted (false) or trip returns true (true, stopping there).
    /// </summary>
    private bool MoveTo(long target, long speed, Func<double, bool>? trip = null)
    {
        speed = Math.Max(1, Math.Abs(speed));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var last = 0.0;
        while (!_abort && !_disposed)
        {
            Thread.Sleep(5);
            var now = clock.Elapsed.TotalSeconds;
            double position;
            bool reached;
            lock (_stateLock)
            {
                var step = speed * (now - last);
                var left = target - _position;
                reached = Math.Abs(left) <= step;
                _position = reached ? target : _position + Math.Sign(left) * step;
                position = _position;
            }
            last = now;
            if (trip != null && trip(position)) return true;
            if (reached) return true;
        }
        return false;
    }

    private void SetProgramVariables()
    {
        // The values the driver's SetupVariables program stores, as on a programmed chip.
        foreach (var (name, value) in new (string, long)[]
                 {
                     ("UM", 5), ("V1", 200000), ("V2", 150000), ("V3", 100000), ("V4", 30000), ("V5", 15000),
                     ("IM", -1), ("PA", -200000), ("P1", -400000), ("P2", -500000), ("P3", -600000),
                     ("P4", -700000), ("PB", -900000), ("PX", -900000), ("PZ", 0), ("FO", 0), ("SP", 0), ("WH", 0)
                 })
            _variables[name] = value;
    }
}
