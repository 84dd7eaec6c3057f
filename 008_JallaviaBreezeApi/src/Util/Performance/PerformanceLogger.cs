/*
 * Times a whole run from construction to Stop and, alongside it, any number of labelled sections,
 * then builds a one-line summary. Each label keeps its own stopwatch in _activePartials, which
 * StartPartial restarts. StopPartial adds that section's milliseconds into _accumulatedTimes, so
 * repeated sections under one label add up. A frame count, given at construction or added later,
 * turns the total time into a frame rate.
 */
using System.Diagnostics;
using static Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Breeze.Api.Util.Performance;

/// <summary>
/// Measure performance during computation
/// </summary>
public class PerformanceLogger
{
    private readonly Stopwatch _stopWatch;
    /// <summary>
    /// Summed milliseconds per label. Only labels stopped at least once appear, and the summary
    /// lists them in the dictionary's enumeration order.
    /// </summary>
    private readonly Dictionary<string, long> _accumulatedTimes;
    private readonly Dictionary<string, Stopwatch> _activePartials;
    private int _numberOfFrames;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="numberOfFrames"></param>
    public PerformanceLogger(int numberOfFrames = 0)
    {
        _stopWatch = Stopwatch.StartNew();
        _accumulatedTimes = new Dictionary<string, long>();
        _activePartials = new Dictionary<string, Stopwatch>();
        _numberOfFrames = numberOfFrames;
    }

    public void AddFrames(int frames)
    {
        _numberOfFrames += frames;
    }

    /// <summary> Start a partial, or restart the time for a previous one
    /// </summary>
    public void StartPartial(string label)
    {
        Stopwatch? stopwatch;
        if (!_activePartials.TryGetValue(label, out stopwatch))
        {
            stopwatch = new Stopwatch();
            _activePartials[label] = stopwatch;
        }

        stopwatch.Restart();
    }

    /// <summary> Stop a partial, and add the time to the previous stop of it in the dictionary
    /// </summary>
    /// <param name="label"></param>
    public void StopPartial(string label)
    {
        // A label that was never started is ignored. Each call adds the watch's whole elapsed
        // time, so a second StopPartial without a new StartPartial adds the same span again.
        if (_activePartials.TryGetValue(label, out var stopwatch))
        {
            stopwatch.Stop();
            if (!_accumulatedTimes.TryAdd(label, stopwatch.ElapsedMilliseconds))
                _accumulatedTimes[label] += stopwatch.ElapsedMilliseconds;
        }
    }

    public string Stop()
    {
        _stopWatch.Stop();
        MilliSeconds milliseconds = new MilliSeconds(_stopWatch.ElapsedMilliseconds);
        string str = "";
        // The frame rate is frames per millisecond times 1000: 120 frames over 2000 ms gives 60. A
        // run under 1 ms leaves the rate at 0 instead of dividing by zero.
        if (_numberOfFrames > 0)
        {
            var num = 0.0;
            if (milliseconds.Ms > 0L)
                num = (double)_numberOfFrames / milliseconds.Ms * 1000.0;
            str = RtDataFormat.ToString(num, 4) + "fps, " + milliseconds.Compact();
        }
        else
            str = milliseconds.Compact() ?? "";

        if (_accumulatedTimes.Count > 0)
        {
            IEnumerable<string> values = _accumulatedTimes.Select(kvp => kvp.Key + ": " + (new MilliSeconds(kvp.Value)).Compact());
            str = str + " (" + string.Join(", ", values) + ")";
        }

        return str;
    }

    public void StopAndPrint()
    {
        Console.WriteLine("Done (" + Stop() + ")");
    }
}
