/*
 * Gathers statistics over a print window for analysed objects: object queue minimum, average and
 * maximum, and the average processing time. When the window ends it writes one console summary.
 * While DiagnosticManager is recording, it also stores a LogInfo per object, using the object
 * number as FrameNumber. The window counters are cleared after each print, and the recorded list
 * only through Reset.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Jallavia.Hardware.Device.Diagnostic {
  public class ObjectLogger : AbstractLogger {

    private readonly DiagnosticManager _diagnosticManager;
    private int _minQueueSize;
    private int _maxQueueSize;
    private int _totalQueueSize;
    private readonly StringBuilder _sb;
    private long _sumPredictionTicks;

    public ObjectLogger(DiagnosticManager diagnosticManager) {
      _diagnosticManager = diagnosticManager;
      _minQueueSize = Int32.MaxValue;
      _sb = new StringBuilder(250);
      LogInfos = new List<LogInfo>();
    }
    public struct LogInfo {
      public long FrameNumber { get; set; }
      public ushort QueueSize { get; set; }
      public int PredictionTime { get; internal set; }
    }

    public List<LogInfo> LogInfos { get; }
    public void OnFrame(long objectNumber, int queueSize, long elapsedTicks) {
      if (_diagnosticManager.DiagnosticsIsRunning) {
        // The object number goes into FrameNumber. The queue size is narrowed to a ushort and the
        // elapsed ticks to an int.
        LogInfos.Add(new LogInfo { FrameNumber = objectNumber, QueueSize = (ushort) queueSize, PredictionTime = (int) elapsedTicks });
      }
      Fps.Increase();
      _maxQueueSize = Math.Max(_maxQueueSize, queueSize);
      _minQueueSize = Math.Min(_minQueueSize, queueSize);
      _totalQueueSize += queueSize;
      _sumPredictionTicks += elapsedTicks;
      // A sample line is "Object 40 analysed (Object queue: 0 < 1.25 < 3, Processing time: 2.5)",
      // with the processing time in milliseconds.
      if (Fps.ElapsedMs > PrintIntervalMs) {
        var frameCount = Fps.FrameCount;
        _sb.Clear();
        _sb.Append("Object ");
        _sb.Append(Fps.FrameCount);
        _sb.Append(" analysed (Object queue: ");
        _sb.Append(_minQueueSize);
        _sb.Append(" < ");
        _sb.Append(Rate(_totalQueueSize, frameCount));
        _sb.Append(" < ");
        _sb.Append(_maxQueueSize);
        _sb.Append(", Processing time: ");
        _sb.Append(RateMs(_sumPredictionTicks, frameCount));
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
