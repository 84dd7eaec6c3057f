/*
 * Shared base for the diagnostic loggers. Each subclass gets its own MeasuredFps window and print
 * interval, plus static helpers that turn 100-nanosecond ticks into truncated milliseconds,
 * seconds and per-frame averages.
 */
using System;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.Device.Diagnostic {
  public abstract class AbstractLogger {

    protected readonly long PrintIntervalMs = Time.FiveSeconds.Ms;

    protected readonly MeasuredFps Fps = new MeasuredFps();

    public static double ToMs(double ticks) {
      // 12,345,678 ticks is 1234.5678 ms, which is truncated to 1234.567 rather than rounded.
      return Math.Truncate(ticks / 10_000D*1000) / 1000;
    }

    public static double ToSec(double ticks) {
      return Math.Truncate(ticks / 10_000_000D*100) / 100;
    }

    public static double Rate(int value, float frameCount) {
      if (frameCount <= 0) return 0;
      return System.Math.Truncate(value / frameCount * 100f) / 100D;
    }

    public static double RateMs(double ticks, float frameCount) {
      if (frameCount <= 0) return 0;
      return System.Math.Truncate(ticks / frameCount * 100f/ 10_000) / 100;
    }
  }
}
