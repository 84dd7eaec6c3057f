// Stand-in for the Nanotec serial command library CommandsPD4I: one emulated stepper motor behind the
// port. It keeps the travel settings (position type, direction, steps, maximum frequency), moves over
// time at the maximum frequency once a travel profile starts, and reports ready when the target is
// reached or after a quick stop. Only the members that the project's drivers call are here.
using System.Diagnostics;

namespace CommandsPD4I;

public class ComMotorCommands
{
    private const int RelativeMode = 1;
    private const int AbsoluteMode = 2;
    private const int HomingMode = 4;

    private readonly object _lock = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private int _positionType = RelativeMode;
    private int _direction;
    private int _steps;
    private int _maxFrequency = 1000;
    private int _stepMode = 1;

    // The current travel: from _startPosition toward _target at _stepsPerSecond, started at _startTime.
    private long _startPosition;
    private long _target;
    private double _stepsPerSecond = 1000;
    private double _startTime;
    private bool _stopped = true;

    /// <summary>Port name, e.g. "COM3"; the emulated motor answers on any port.</summary>
    public string SelectedPort { get; set; } = "";

    public int Baudrate { get; set; } = 115200;

    public int MotorAddresse { get; set; } = 1;

    /// <summary>Set when the last command was refused; ErrorMessageString tells why.</summary>
    public bool ErrorFlag { get; private set; }

    public string ErrorMessageString { get; private set; } = "";

    public bool ResetAllSettings()
    {
        lock (_lock)
        {
            _positionType = RelativeMode;
            _direction = 0;
            _steps = 0;
            _maxFrequency = 1000;
            _stepMode = 1;
            return Ok();
        }
    }

    /// <summary>1 relative, 2 absolute, 4 homing (reference run to the switch at position 0).</summary>
    public bool SetPositionType(int positionType) =>
        Set(positionType is RelativeMode or AbsoluteMode or HomingMode, () => _positionType = positionType,
            $"Unknown position type {positionType}");

    public bool SetStepMode(int stepMode) =>
        Set(stepMode > 0, () => _stepMode = stepMode, $"Unknown step mode {stepMode}");

    public bool SetRampType(int rampType) => Set(rampType is >= 0 and <= 2, () => { }, $"Unknown ramp type {rampType}");

    public bool SetRamp(int ramp) => Set(ramp >= 0, () => { }, "Ramp must not be negative");

    public bool SetJerk(int jerk) => Set(jerk >= 0, () => { }, "Jerk must not be negative");

    public bool SetBrakeRamp(int ramp) => Set(ramp >= 0, () => { }, "Brake ramp must not be negative");

    public bool SetBrakeJerk(int jerk) => Set(jerk >= 0, () => { }, "Brake jerk must not be negative");

    public bool SetBreak(int pause) => Set(pause >= 0, () => { }, "Pause must not be negative");

    public bool SetRepeat(int repeat) => Set(repeat >= 0, () => { }, "Repeat must not be negative");

    /// <summary>Travel speed in steps per second.</summary>
    public bool SetMaxFrequency(int frequency) =>
        Set(frequency > 0, () => _maxFrequency = frequency, "Maximum frequency must be positive");

    /// <summary>0 left (decreasing position), 1 right (increasing position).</summary>
    public bool SetDirection(int direction) =>
        Set(direction is 0 or 1, () => _direction = direction, $"Unknown direction {direction}");

    /// <summary>Distance for a relative travel, target for an absolute one.</summary>
    public bool SetSteps(int steps) => Set(true, () => _steps = steps, "");

    public bool StartTravelProfile()
    {
        lock (_lock)
        {
            if (!IsReadyLocked())
            {
                return Fail("Motor is still moving");
            }

            long position = PositionLocked();
            _startPosition = position;
            _target = _positionType switch
            {
                RelativeMode => position + (_direction == 1 ? _steps : -(long)_steps),
                AbsoluteMode => _steps,
                _ => 0 // homing: the reference switch sits at position 0
            };
            _stepsPerSecond = _maxFrequency;
            _startTime = _clock.Elapsed.TotalSeconds;
            _stopped = false;
            return Ok();
        }
    }

    public bool QuickStopTravelProfile()
    {
        lock (_lock)
        {
            long position = PositionLocked();
            _startPosition = position;
            _target = position;
            _stopped = true;
            return Ok();
        }
    }

    public bool IsMotorReady()
    {
        lock (_lock)
        {
            return IsReadyLocked();
        }
    }

    /// <summary>Current position in steps.</summary>
    public int GetPosition()
    {
        lock (_lock)
        {
            return (int)PositionLocked();
        }
    }

    private bool IsReadyLocked() => _stopped || PositionLocked() == _target;

    private long PositionLocked()
    {
        if (_stopped)
        {
            return _startPosition;
        }

        long distance = _target - _startPosition;
        long travelled = (long)((_clock.Elapsed.TotalSeconds - _startTime) * _stepsPerSecond);
        return travelled >= Math.Abs(distance) ? _target : _startPosition + Math.Sign(distance) * travelled;
    }

    private bool Set(bool valid, Action apply, string error)
    {
        lock (_lock)
        {
            if (!valid)
            {
                return Fail(error);
            }

            apply();
            return Ok();
        }
    }

    private bool Ok()
    {
        ErrorFlag = false;
        ErrorMessageString = "";
        return true;
    }

    private bool Fail(string message)
    {
        ErrorFlag = true;
        ErrorMessageString = message;
        return false;
    }
}
