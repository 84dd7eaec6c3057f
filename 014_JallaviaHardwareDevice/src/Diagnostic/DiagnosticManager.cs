/*
 * Lazily created singleton that owns the four loggers and decides, through a target file path,
 * whether they record per-frame entries. Start sets the path, and recording lasts until Save. Save
 * writes one semicolon-separated CSV row per OutLogger entry. Each row is joined by frame number
 * with the FpsLogger queue and prediction time and with the CameraLogger buffer size, and tick
 * values are converted to milliseconds. Save then clears every logger's recorded list.
 */
using System.IO;
using NLog;

namespace Jallavia.Hardware.Device.Diagnostic {
  public class DiagnosticManager : AbstractLogger {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private static DiagnosticManager _instance;
    public CameraLogger CameraLogger { get; }
    public FpsLogger FpsLogger { get; }
    public ObjectLogger ObjectLogger { get; }

    public OutLogger OutLogger { get; }

    private string _diagnosticFile;


    /// <summary>
    /// The instance is created on first use. After ClearInstance, the next call builds a fresh
    /// manager with new loggers.
    /// </summary>
    public static DiagnosticManager GetInstance() {
      return _instance ?? (_instance = new DiagnosticManager());
    }

    public static void ClearInstance() {
      _instance = null;
    }

    public DiagnosticManager() {
      CameraLogger = new CameraLogger(this);
      FpsLogger = new FpsLogger(this);
      ObjectLogger = new ObjectLogger(this);
      OutLogger = new OutLogger(this);
    }
    public void Start(string folder)
    {
      _diagnosticFile = folder;
      Logger.Info("Start Diagnostic");
    }

    /// <summary>
    /// Each logger checks this on every frame, so a null path stops new records from being added.
    /// </summary>
    public bool DiagnosticsIsRunning => _diagnosticFile != null;

    public void Save()
    {
      if (string.IsNullOrEmpty(_diagnosticFile))
      {
        return;
      }
      Logger.Info("Saving diagnostics...");
      Directory.CreateDirectory(Path.GetDirectoryName(_diagnosticFile)!);
      using (var streamWriter = File.CreateText(_diagnosticFile))
      {
        // Clearing the path before the rows are written makes DiagnosticsIsRunning false, so no
        // new entries are recorded from this point on.
        _diagnosticFile = null;
        streamWriter.WriteLine("Index;Seconds;FrameNumber;DroppedFrames;BufferSize;QueueSize;CameraProcessTimeMs;CameraDeltaToPreviousFrameMs;InDiffMs;OutDiffMs;DeltaMs;TransferTimeMs;PredictionTimeMs");
        var index = 1;
        int fpsIndex = 0;
        int cameraIndex = 0;
        long lastFrameNumber = 0;
        var startInTime = this.OutLogger.TimeInfos.Count > 0 ? this.OutLogger.TimeInfos[0].In : 0;
        foreach (var outInfo in this.OutLogger.TimeInfos)
        {
          // This is the gap between consecutive frame numbers: a previous frame of 10 and a
          // current one of 13 give 2 dropped frames. The first row always reports 0.
          var droppedFrames = lastFrameNumber == 0 ? 0 : (outInfo.FrameNumber) - (lastFrameNumber + 1);

          // A failed lookup returns -1. Resetting to 0 makes the next row search that list from
          // its start again instead of staying at -1.
          if (fpsIndex == -1) fpsIndex = 0;
          if (cameraIndex == -1) cameraIndex = 0;
          // The search starts at the last match, so ascending frame numbers are found with one
          // forward pass.
          fpsIndex = NextFpsIndex(fpsIndex, outInfo.FrameNumber);
          int queueSize = 0;
          long predictionTime = 0;
          if (fpsIndex >= 0)
          {
            queueSize = this.FpsLogger.LogInfos[fpsIndex].QueueSize;
            predictionTime = this.FpsLogger.LogInfos[fpsIndex].PredictionTime;
          }

          cameraIndex = NextCameraIndex(cameraIndex, outInfo.FrameNumber);
          int bufferSize = 0;
          if (cameraIndex >= 0)
          {
            bufferSize = this.CameraLogger.LogInfos[cameraIndex].BufferSize;
          }

          // Seconds are measured from the first entry's In time and truncated to two decimals.
          var seconds = ToSec(outInfo.In - startInTime);
          streamWriter.WriteLine($"{index++};{seconds};{outInfo.FrameNumber};{droppedFrames};{bufferSize};{queueSize};{ToMs(outInfo.CameraProcessTime)};{ToMs(outInfo.CameraDeltaToPreviousFrame)};{ToMs(outInfo.InDiff)};{ToMs(outInfo.OutDiff)};{ToMs(outInfo.Delta)};{ToMs(outInfo.TransferTime)};{ToMs(predictionTime)}");
          lastFrameNumber = outInfo.FrameNumber;
        }
      }
      Logger.Info("Done!");
      Reset();
    }

    /// <summary>
    /// This scans forward from the given index for an exact frame number. It returns -1 when the
    /// index is negative or nothing matches.
    /// </summary>
    private int NextFpsIndex(int index, long frameNumber) {
      if (index < 0) return -1;
      for (int i = index; i < this.FpsLogger.LogInfos.Count; i++) {
        if (this.FpsLogger.LogInfos[i].FrameNumber == frameNumber) {
          return i;
        }
      }
      return -1;
    }

    private int NextCameraIndex(int index, long frameNumber) {
      if (index < 0) return -1;
      for (int i = index; i < this.CameraLogger.LogInfos.Count; i++) {
        if (this.CameraLogger.LogInfos[i].FrameNumber == frameNumber) {
          return i;
        }
      }
      return -1;
    }

    public void Reset() {
      this.CameraLogger.Reset();
      this.FpsLogger.Reset();
      this.ObjectLogger.Reset();
      this.OutLogger.Reset();
    }
  }
}
