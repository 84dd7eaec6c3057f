/*
 * Collects the wall-clock durations of repeated Start/Stop runs and reports the fastest run, the
 * mean, and a frames-per-second rate based on the mean.
 */
using static Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Breeze.Api.Util.Performance;

/// <summary>
/// Performance measurement over several runs
/// </summary>
public class PerformanceSummary
{
	private readonly int _frames;
	private readonly int _threads;
	private readonly List<long> _times;
	private long _start;

	/// <summary>
	/// Constructor
	/// </summary>
	public PerformanceSummary(int frames, int threads)
	{
		_frames = frames;
		_threads = threads;
		_times = [];
	}

	/// <summary>
	/// Start count
	/// </summary>
	public virtual void Start()
	{
		_start = DateTimeHelper.CurrentUnixTimeMillis();
	}

	/// <summary>
	/// Stop count
	/// </summary>
	public virtual void Stop()
	{
		_times.Add(DateTimeHelper.CurrentUnixTimeMillis() - _start);
	}

	public override string ToString()
	{
		long num1 = 0;
		long val1 = long.MaxValue;
		foreach (var time in _times)
		{
			num1 += time;
			val1 = Math.Min(val1, time);
		}
		// The mean is an integer division, so at least one Stop must come before ToString or this
		// divides by zero. Runs of 100 and 120 ms with 60 frames give 110 ms and about 545.45.
		var num2 = num1 / _times.Count;
		float num3 = (float)(_frames * 1000) / num2;
		return $"Threads: {_threads}, min = {new MilliSeconds(val1)}, average = {new MilliSeconds(num2)}\t{num3}";
	}
}
