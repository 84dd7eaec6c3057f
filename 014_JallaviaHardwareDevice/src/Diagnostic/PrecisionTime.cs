/*
 * Provides high-resolution UTC ticks: a fixed start value plus a running Stopwatch's elapsed
 * ticks. The start comes from the wall clock, or from a value passed to ReCreateInstance. The
 * instance is created on first use.
 */
using System;
using System.Diagnostics;

namespace Jallavia.Hardware.Device.Diagnostic {
  public class PrecisionTime
  {
    private static PrecisionTime _instance;

    private readonly long _startTicks;
    private readonly Stopwatch _stopwatch = new Stopwatch();

    private PrecisionTime(long? startTicks)
    {
      _startTicks = startTicks ?? DateTimeOffset.Now.UtcTicks;
      _stopwatch.Start();

    }

    private static PrecisionTime GetInstance(long? startTime = null)
    {
      return _instance ??= new PrecisionTime(startTime);
    }

    public static long UtcTicks => GetInstance()._startTicks + GetInstance()._stopwatch.Elapsed.Ticks;

    public static DateTime Timestamp => new DateTime(UtcTicks).ToLocalTime();

    /// <summary>
    /// A non-empty value is parsed as start ticks and throws on non-numeric text. An empty value
    /// restarts from the current UTC time.
    /// </summary>
    public static void ReCreateInstance(string value = "") {
      _instance = null;
      var startTicks = !string.IsNullOrEmpty(value) ? long.Parse(value) : (long?) null;
      GetInstance(startTicks);
    }
  }
}
