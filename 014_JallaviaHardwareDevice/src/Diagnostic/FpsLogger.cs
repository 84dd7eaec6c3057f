/*
 * Gathers prediction statistics per frame over a print window: queue size minimum, average and
 * maximum, plus the average processing time. When the window ends it writes one console summary.
 * While DiagnosticManager is recording, it also stores a LogInfo per frame, which Save matches to
 * output frames by frame number. The window counters are cleared after each print, and the
 * recorded list only through Reset.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Jallavia.Hardware.Device.Diagnostic {
  public class FpsLogger : AbstractLogger {

    private readonly DiagnosticManager _diagnosticManager;
    private int _minQueueSize;
    private int _maxQueueSize;
    private int _totalQueueSize;
    private readonly StringBuilder _sb;
    private long _sumPredictionTicks;
    public struct LogInfo {
      public long FrameNumber { get; set; }
      public ushort QueueSize { get; set; }
      public int PredictionTime { get; internal set; }
    }

    public FpsLogger(DiagnosticManager diagnosticManager) {
      _diagnosticManager = diagnosticManager;
      _minQueueSize = Int32.MaxValue;
      _sb = new StringBuilder(250);
      LogInfos = new List<LogInfo>();
    }

    public List<LogInfo> LogInfos { get; }
    public void OnFrame(long frameNumber, int queueSize, long elapsedTicks) {
      if (_diagnosticManager.DiagnosticsIsRunning) {
        // The queue size is stored as a ushort, and the elapsed ticks as an int in PredictionTime.
        // Save later converts that value to milliseconds.
        LogInfos.Add(new LogInfo { FrameNumber = frameNumber, QueueSize = (ushort) queueSize, PredictionTime = (int) elapsedTicks });
      }
      Fps.Increase();
      _maxQueueSize = Math.Max(_maxQueueSize, queueSize);
      _minQueueSize = Math.Min(_minQueueSize, queueSize);
      _totalQueueSize += queueSize;
      _sumPredictionTicks += elapsedTicks;
      if (Fps.ElapsedMs > PrintIntervalMs) {
        _sb.Clear();
        _sb.Append("Predicted ");
        _sb.Append(Fps.FrameCount);
        _sb.Append(" frames at ");
        _sb.Append((int) Fps.Actual);
        _sb.Append(" fps (Queue: ");
        _sb.Append(_minQueueSize);
        _sb.Append(" < ");
        _sb.Append(Rate(_totalQueueSize, Fps.FrameCount));
        _sb.Append(" < ");
        _sb.Append(_maxQueueSize);
        _sb.Append(", Processing time: ");
        // The average ticks per frame become milliseconds with two decimals. For example, 300,000
        // ticks summed over 10 frames give 3 ms.
        _sb.Append(RateMs(_sumPredictionTicks, Fps.FrameCount));
        _sb.Append(')');
        Console.WriteLine(_sb);
        Fps.Reset();
        _minQueueSize = Int32.MaxValue;
        _maxQueueSize = 0;
        _totalQueueSize = 0;
        _sumPredictionTicks = 0;
      }
    }
    public void Reset() {
      this.LogInfos.Clear();
    }
  }
}
