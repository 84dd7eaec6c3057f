/*
 * Measures output timing for each pixel line. It tracks the latency from camera input to output,
 * the spacing between consecutive inputs and between consecutive outputs, and the time to send.
 * Three MinMaxAverage accumulators summarise these over a print window, which ends in one console
 * line that includes the formatted send queue size. While DiagnosticManager is recording, a
 * TimeInfo is kept per line. DiagnosticManager.Save writes those entries as its CSV rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Hardware.Device.Diagnostic {
  public class OutLogger : AbstractLogger {

    private readonly DiagnosticManager _diagnosticManager;
    private readonly MinMaxAverage _delta;
    private readonly MinMaxAverage _inDiff;
    private readonly MinMaxAverage _outDiff;

    private long _lastInTime;
    private long _lastOutTime;
    private bool _hasLast;
    private readonly StringBuilder _sb;
    public readonly List<TimeInfo> TimeInfos;

    public OutLogger(DiagnosticManager diagnosticManager) {
      _diagnosticManager = diagnosticManager;
      _delta = new MinMaxAverage("Delta");
      _inDiff = new MinMaxAverage("In");
      _outDiff = new MinMaxAverage("Out");
      _sb = new StringBuilder(250);
      TimeInfos = new List<TimeInfo>();
    }

    /// <summary>
    /// Collects minimum, maximum, sum and count of tick values for one print window. Reset restores
    /// the starting state, with the minimum at Int32.MaxValue.
    /// </summary>
    private class MinMaxAverage {
      private readonly string _name;
      private long _min;
      private long _max;
      private long _sum;
      private int _count;
      public MinMaxAverage(string name) {
        _name = name;
        _min = Int32.MaxValue;
      }

      public void Add(long value) {
        _max = Math.Max(_max, value);
        _min = Math.Min(_min, value);
        _sum += value;
        _count++;
      }

      public void Reset() {
        _min = Int32.MaxValue;
        _max = 0;
        _sum = 0;
        _count = 0;
      }

      /// <summary>
      /// This writes "name: min &lt; avg &lt; max" in milliseconds. The average is left out when no
      /// value was added, which avoids dividing by zero.
      /// </summary>
      public void Format(StringBuilder sb) {
        sb.Append(_name);
        sb.Append(": ");
        sb.Append(ToMs(_min));
        if (_count > 0) {
          sb.Append(" < ");
          sb.Append(ToMs(_sum/_count));
        }
        sb.Append(" < ");
        sb.Append(ToMs(_max));
      }

      /// <summary>
      /// 15,000 ticks become 1.5 ms. The result is truncated to two decimals in float.
      /// </summary>
      private static double ToMs(long ticks) {
        return MathF.Truncate(ticks / 10_000F * 100f) / 100f;
      }
    }

    public struct TimeInfo
    {
      public long FrameNumber { get; internal set; }
      public long In { get; set; }
      public int CameraProcessTime { get; set; }
      public int CameraDeltaToPreviousFrame { get; set; }
      public int InDiff { get; set; }
      public int OutDiff { get; set; }
      public int Delta { get; set; }
      public int TransferTime { get; set; }
    }


    public void OnFrame(PixelLineWithTimestamp pixelLine, long outTime, long sentTime, long sendQueueSize) {
      Fps.Increase();
      long inTime = pixelLine.InTime;
      // outDiff is the latency from input to output, and transferTime is the time from output to
      // send. All values are in the same tick units.
      long outDiff = outTime - inTime;
      long transferTime = sentTime - outTime;
      _delta.Add(outDiff);
      // _hasLast is false only before the first frame seen by this instance. That first record
      // gets zero in and out gaps because no earlier frame exists.
      if (_hasLast) {
        long inDiff = inTime - _lastInTime;
        long realDiff = outTime - _lastOutTime;
        _inDiff.Add(inDiff);
        _outDiff.Add(realDiff);
        if (_diagnosticManager.DiagnosticsIsRunning) {
          this.TimeInfos.Add(new TimeInfo { FrameNumber = pixelLine.FrameNumber, In = inTime, CameraProcessTime = pixelLine.CameraProcessTime, CameraDeltaToPreviousFrame=pixelLine.CameraDeltaToPreviousFrame,  InDiff = (int)inDiff, OutDiff = (int)realDiff, Delta = (int)outDiff, TransferTime = (int)transferTime});
        }
      } else if (_diagnosticManager.DiagnosticsIsRunning) {
        this.TimeInfos.Add(new TimeInfo { FrameNumber = pixelLine.FrameNumber, In = inTime, CameraProcessTime = pixelLine.CameraProcessTime, CameraDeltaToPreviousFrame=pixelLine.CameraDeltaToPreviousFrame,  InDiff = 0, OutDiff = 0, Delta = (int)outDiff, TransferTime = (int)transferTime});
      }
      if (Fps.ElapsedMs > PrintIntervalMs) {
        _sb.Clear();
        _sb.Append("Out ");
        _sb.Append(Fps.FrameCount);
        _sb.Append(" frames at ");
        _sb.Append((int) Fps.Actual);
        _sb.Append(" fps (");
        _delta.Format(_sb);
        _sb.Append(", ");
        _inDiff.Format(_sb);
        _sb.Append(", ");
        _outDiff.Format(_sb);
        _sb.Append(')');
        _sb.Append(" TcpQueueSize: ").Append(FormatBytes(sendQueueSize));
        Console.WriteLine(_sb);
        Fps.Reset();
        _delta.Reset();
        _inDiff.Reset();
        _outDiff.Reset();
        _hasLast = false;
      }
      // These are stored after the print check, and _hasLast ends true on every path. The next
      // frame's gaps are therefore always measured from this one.
      _lastInTime = inTime;
      _lastOutTime = outTime;
      _hasLast = true;
    }
    public void Reset() {
      this.TimeInfos.Clear();
    }      

    /// <summary>
    /// The loop starts at 1024³ for GB and divides by 1024 at each suffix. The first threshold the
    /// value reaches picks the unit: 1536 becomes "1.5 KB" and 500 becomes "500 bytes". Zero or
    /// negative input returns "0 bytes".
    /// </summary>
    public static String FormatBytes(long bytes) {
        String[] suffix = { "GB", "MB", "KB", "bytes" };
        long max = (long)Math.Pow(1024, suffix.Length - 1);
        foreach (var t in suffix) {
          if (bytes >= max) {
            return string.Create(CultureInfo.InvariantCulture, $"{(decimal)bytes / max:##.##} {t}");
          }

          max /= 1024;
        }
        return "0 bytes";
    }
  }
}
