/*
 * Gathers per-frame camera buffer statistics over a print window and writes one summary line to
 * the console when the window ends. While the owning DiagnosticManager has a target file set, it
 * also keeps a LogInfo for every frame. DiagnosticManager.Save later reads those records by frame
 * number. The window counters and the recorded list are cleared separately: the counters after
 * each print, the list only through Reset.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Hardware.Device.Diagnostic {
  public class CameraLogger : AbstractLogger {

    private readonly DiagnosticManager _diagnosticManager;
    private int _minBufferSize;
    private int _maxBufferSize;
    private int _totalBufferSize;
    private readonly StringBuilder _sb;
    private int _totalMissingLines;

    public CameraLogger(DiagnosticManager diagnosticManager) {
      _diagnosticManager = diagnosticManager;
      _minBufferSize = Int32.MaxValue;
      _sb = new StringBuilder(250);
      LogInfos = new List<LogInfo>();
    }

    public struct LogInfo {
      public long FrameNumber { get; set; }
      public ushort BufferSize { get; set; }
    }
    public List<LogInfo> LogInfos { get; }
    /// <summary>
    /// Every frame updates the window counters, whether or not recording is on. _minBufferSize
    /// starts at Int32.MaxValue, so the first frame's size always becomes the minimum.
    /// </summary>
    public void OnFrame(long frameNumber, int bufferSize, int missingLines) {
      if (_diagnosticManager.DiagnosticsIsRunning) {
        LogInfos.Add(new LogInfo { FrameNumber = frameNumber, BufferSize = (ushort)bufferSize});
      }
      Fps.Increase();
      _maxBufferSize = Math.Max(_maxBufferSize, bufferSize);
      _minBufferSize = Math.Min(_minBufferSize, bufferSize);
      _totalBufferSize += bufferSize;
      _totalMissingLines += missingLines;
      // A sample line is "Camera 150 frames at 30 fps (Buffer: 2 < 3.4 < 5, Missing lines: 0)".
      // The middle value is the average, truncated to two decimals.
      if (Fps.ElapsedMs > PrintIntervalMs) {
        var frameCount = Fps.FrameCount;
        _sb.Clear();
        _sb.Append("Camera ");
        _sb.Append(frameCount);
        _sb.Append(" frames at ");
        _sb.Append((int) Fps.Actual);
        _sb.Append(" fps (Buffer: ");
        _sb.Append(_minBufferSize);
        _sb.Append(" < ");
        _sb.Append(Rate(_totalBufferSize, frameCount));
        _sb.Append(" < ");
        _sb.Append(_maxBufferSize);
        _sb.Append(", Missing lines: ");
        _sb.Append(_totalMissingLines);
        _sb.Append(')');
        Console.WriteLine(_sb);
        Clear();
      }
    }
    private void Clear() {
      Fps.Reset();
      _minBufferSize = Int32.MaxValue;
      _maxBufferSize = 0;
      _totalBufferSize = 0;
      _totalMissingLines = 0;
    }

    public void Reset() {
      this.LogInfos.Clear();
    }
  }
}
