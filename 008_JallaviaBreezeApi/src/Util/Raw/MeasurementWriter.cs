/*
 * Builds measurements from workflow evaluations and hands the slow disk writes to one long-running
 * background task. The constructor starts a worker that drains a blocking queue, and it captures
 * the camera-derived header, histogram and visualization settings. Init then takes the predictor
 * and sets up the optional live raw writer and live image writer, which Apply feeds with each
 * frame stack. SaveMeasurement names the folder, saves the metadata on the caller's thread, raises
 * the frames' usage count and queues a SaveAction; the worker writes the data and releases that
 * usage. CleanUp closes the queue and waits for the pending saves.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using NLog;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Raw.ImageWriter;
using Jallavia.Breeze.Api.Util.Raw.Save;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Raw;

public partial class MeasurementWriter
{
    /// <summary>
    /// Usage count added to a frame stack list before it is queued and released by the worker after
    /// the save, so the frames stay held while they wait.
    /// </summary>
    private const int UsageSteps = 100;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Matches automatically named measurement folders such as "M0007" or "M0007_cam1", ignoring
    /// case; GetMaxMeasurementNumber reads the four digits.
    /// </summary>
    private static readonly Regex Regex = MeasurementNameRegex();

    /// <summary>
    /// Channel between SaveMeasurement callers and the worker task; after CompleteAdding the worker
    /// drains what is left and then ends.
    /// </summary>
    private readonly BlockingCollection<SaveAction> _saveQueue;
    private readonly Task _worker;

    private readonly string _groupFolder;
    private readonly string _measurementName;
    private readonly string _nameSuffix;
    private readonly bool _saveRawData;
    private readonly RtWorkflow _workflow;
    private readonly WorkflowInfo _workflowInfo;
    private readonly string _version;
    private readonly string _tempPath;
    /// <summary>
    /// Highest measurement number found in the group folder, read once at construction and
    /// incremented for each unnamed measurement.
    /// </summary>
    private int _maxMeasurementIndex;

    public Action<Measurement>? Callback { get; set; }

    private readonly MaxValueForVisualization? _maxValueForVisualization;
    private readonly RawHeader _baseHeader;
    private readonly RtWorkflow.ImageHistogram _histogram;
    private readonly ZalneTiaHeader? _binaryHeader;
    private RgbBands? _alignedRgbBands;

    private RawFileFrameWriter.Live? _liveWriter;
    private MeasurementLiveImageWriter? _liveImageWriter;

    public MeasurementWriter(LoadWorkflowCommand command, in ICamera camera, RtWorkflow workflow,
        WorkflowInfo workflowInfo,
        string tempPath, string cameraName, Action<Measurement>? callback = null)
    {
        _saveQueue = new BlockingCollection<SaveAction>();
        // LongRunning gives the save loop its own thread instead of holding a pool thread for the
        // writer's lifetime.
        var taskFactory = new TaskFactory(TaskCreationOptions.LongRunning, TaskContinuationOptions.None);

        // The worker starts before the fields below are assigned, but it only reads _workflow when
        // an action arrives, and actions are only added by SaveMeasurement after construction.
        _worker = taskFactory.StartNew(() =>
        {
            Thread.CurrentThread.Name = "MeasurementWriter.Save";
            Save(_saveQueue);
        });

        _groupFolder = command.GroupFolder;
        _measurementName = command.MeasurementName;
        // Example: camera "left" gives the suffix "_left"; an empty camera name gives no suffix.
        _nameSuffix = cameraName.Length > 0 ? "_" + cameraName : "";
        _saveRawData = command.SaveData;
        _workflow = workflow;
        _workflowInfo = workflowInfo;
        _version = workflowInfo.RuntimeVersion;
        _tempPath = tempPath;
        Callback = callback;
        _maxMeasurementIndex = GetMaxMeasurementNumber(_groupFolder);
        // The same visualization settings object is stored both in this writer and on
        // workflowInfo.
        _maxValueForVisualization = workflowInfo.MaxValueForVisualization =
            new MaxValueForVisualization(workflowInfo.UseReferences,
                workflowInfo.ReferenceType,
                new MaxSignal(camera.MaxSignal),
                camera.IsXrayCamera(), RtWorkflow.ReferenceConvertTo.None,
                workflow.MaxSignalForReferences);

        _baseHeader = new RawHeader(camera);
        _histogram = workflow.Histogram.UpdateWithCamera(camera);

        _binaryHeader = camera.BinaryHeader;
        // When the camera supplies a binary header, the workflow name is added to its comment and
        // the byte length of the built header becomes the base raw header's offset.
        if (_binaryHeader != null)
        {
            _binaryHeader.comment += "MeasurmentName: " + workflow.Name;
            var header = _binaryHeader.CreateHeader();
            _baseHeader.HeaderOffset = header.Length;
        }
    }

    /// <summary>
    /// Until this runs, both live writers stay null and Apply does nothing with the frames.
    /// </summary>
    public void Init(RtFramePredictor predictor)
    {
        _alignedRgbBands = _baseHeader.RgbBands.FromActual(predictor.Optimizer.ActualBandArray);

        // The live raw writer exists only when raw data is saved and the raw holder uses a fixed
        // pool; it writes to a new temp file under _tempPath.
        if (_saveRawData && predictor.RawHolder.IsFixedPool)
        {
            _liveWriter = new RawFileFrameWriter.Live(
                FileHelper.CreateTempFile("live_", ".raw", _tempPath),
                _baseHeader.BandCount, _baseHeader.LineWidth,
                _baseHeader.DataSize, _binaryHeader);
        }

        var averageHolder = predictor.AverageHolder();
        // The live image writer needs a fixed-pool average holder; with LiveAverage a new
        // AverageRtModule is also created and handed to that holder.
        if (averageHolder.IsFixedPool)
        {
            if (_workflowInfo.LiveAverage)
            {
                predictor.AverageRtModule = new AverageRtModule(predictor.Blocks);
                ((AverageRtModule.IAverageRtModuleHolder)averageHolder).SetAverageRtModule(predictor.AverageRtModule);
            }

            _liveImageWriter = new MeasurementLiveImageWriter(_baseHeader.LineWidth,
                _alignedRgbBands,
                _maxValueForVisualization, _workflow.Histogram.Update(predictor.BandCount));
        }

        _workflow.AnalyseTree.Root.ChangeObjectMode(ObjectMode.Averages, true);
    }

    /// <summary>
    /// Looks only at immediate subfolders and returns the largest number among matching names, or 0
    /// if none match; for "M0003", "M0012_cam" and "Other" it returns 12.
    /// </summary>
    public static int GetMaxMeasurementNumber(string folder)
    {
        return Directory.GetDirectories(folder)
            .Select(Path.GetFileName)
            .Where(fn => Regex.IsMatch(fn!))
            .Select(fn => int.Parse(Regex.Match(fn!).Groups["Number"].Value))
            .DefaultIfEmpty(0)
            .Max();
    }

    public bool ShouldSave(WorkflowEvaluation evaluation)
    {
        // A measurement is saved when a fixed name is configured or when the evaluation found
        // samples.
        return !string.IsNullOrEmpty(_measurementName) || evaluation.FoundSamples;
    }

    public void SaveMeasurement(WorkflowEvaluation evaluation, ICamera camera, InitializedMotors motors)
    {
        var name = _measurementName;
        // Without a configured name, the next sequential name is used: with a stored maximum of 12
        // this gives "M0013", then "M0013_left" after the suffix.
        if (string.IsNullOrEmpty(name))
        {
            name = $"M{++_maxMeasurementIndex:0000}";
        }

        name += _nameSuffix;

        var folder = Path.Combine(_groupFolder, name);

        var framesAndRefs = evaluation.FrameAndRefs;
        var frameStackList = framesAndRefs.Frames;
        var numberOfFrames = frameStackList.Count;

        // Metadata, descriptors and the measurement file are written right here on the caller's
        // thread; only the frame data goes to the worker.
        var measurement = new Measurement(_workflow, folder);
        measurement.ReplaceRootSample(evaluation.RootSample);
        measurement.MetaDataProperties.Add("ConvertedTo", _workflowInfo.GetConvertTo().ToString());
        measurement.MetaDataProperties.Add("ValueCorrection", _workflow.ApplyValueCorrection.ToString());
        measurement.MetaDataProperties.Add("MaxSaturatedBand", _workflow.MaxSaturatedBand.ToString());
        measurement.MetaDataProperties.Add("MeasurementTargetNameAtRecording", _measurementName);
        var rawHeader = new RawHeader(measurement.RawFile.HeaderFile, _baseHeader)
        {
            FrameCount = new FrameCount(numberOfFrames),
            Description = RawFileWriter.CreateDefaultDescription(camera, _workflow.ProjectId,
                dataFormat: camera.FrameDataFormat())
        };
        // The binary header offset is carried over onto the per-measurement header.
        rawHeader.HeaderOffset = _baseHeader.HeaderOffset;
        var numberOfDroppedFrames = frameStackList.GetNumberOfDroppedFrames();
        measurement.MetaDataProperties.Add(measurement, camera, motors, camera.FieldOfView, numberOfFrames,
            numberOfDroppedFrames,
            _version, frameStackList.BoundingBox, _workflow);
        measurement.PerformMeasurementDescriptors(evaluation.FrameAndRefs);
        measurement.Save();

        // Usage is raised before enqueueing so the frames are not released while queued; Save's
        // finally releases the same UsageSteps.
        frameStackList.IncreaseUsage(UsageSteps);
        // The action captures the current Callback and the shared live writers; changing Callback
        // later does not affect actions that are already queued.
        _saveQueue.Add(new SaveAction
        {
            MaxValueForVisualization = _maxValueForVisualization,
            Histogram = _histogram,
            RawHeader = rawHeader,
            FramesAndRefs = evaluation.FrameAndRefs,
            Measurement = measurement,
            LiveImageWriter = _liveImageWriter,
            LiveWriter = _liveWriter,
            OnSave = Callback,
            SaveRawData = _saveRawData,
            AlignedRgbBands = _alignedRgbBands,
            ZalneTiaHeader = _binaryHeader
        });
    }

    /// <summary>
    /// Runs on the worker thread until the queue is completed and empty. An action with no frames
    /// is skipped, an exception is logged and the loop continues, and the finally releases the
    /// usage in every case.
    /// </summary>
    private void Save(BlockingCollection<SaveAction> saveQueue)
    {
        foreach (var action in saveQueue.GetConsumingEnumerable())
        {
            try
            {
                if (action.FramesAndRefs.Frames.Count >= 1)
                {
                    action.SaveToDisk(_workflow);
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
            }
            finally
            {
                action.FramesAndRefs.CleanUp(false, UsageSteps);
            }
        }
    }

    /// <summary>
    /// Stops accepting actions and waits up to 60 seconds for the queue to drain; on timeout it
    /// only logs, and the worker may still be running. A later SaveMeasurement would throw, because
    /// BlockingCollection rejects Add after CompleteAdding.
    /// </summary>
    public void CleanUp()
    {
        _saveQueue.CompleteAdding();
        if (!_worker.Wait(TimeSpan.FromSeconds(60)))
        {
            Logger.Warn("Failed to wait for saver worker");
        }
    }

    public void Apply(RtFrameStack frameStack)
    {
        if (_liveWriter != null)
        {
            // The camera frame is queued for the live raw file, then the stack is told to reuse
            // its camera frame.
            _liveWriter.AddFrameToQueue(frameStack.CameraFrame);
            frameStack.ReuseCameraFrame();
        }

        if (_liveImageWriter != null && frameStack.ReflectanceOrRawFrame != null)
        {
            _liveImageWriter.AddFrameToQueue(frameStack.ReflectanceOrRawFrame);
        }
    }

    /// <summary>
    /// The named group Number holds the four digits; the sv-SE culture governs the case-insensitive
    /// match.
    /// </summary>
    [GeneratedRegex(@"^M(?<Number>\d{4})(_.+)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled,
        "sv-SE")]
    public static partial Regex MeasurementNameRegex();

    /// <summary>
    /// Queues image data tasks for each live frame; Finish moves up to a requested number of them,
    /// oldest first, into a separate MeasurementImageWriter and finishes the measurement with it.
    /// </summary>
    public class MeasurementLiveImageWriter : MeasurementImageWriter.Live
    {
        private readonly ConcurrentQueue<Task<ushort[,]?>> _queue;
        private readonly MeasurementImageWriter _iw;

        public MeasurementLiveImageWriter(LineWidth lineWidth, RgbBands? rgbBands,
            MaxValueForVisualization maxValue,
            RtWorkflow.ImageHistogram histogram) : base(lineWidth, rgbBands,
            maxValue, histogram)
        {
            _queue = new ConcurrentQueue<Task<ushort[,]?>>();
            _iw = new MeasurementImageWriter(lineWidth, rgbBands, maxValue, histogram);
        }

        public void AddFrameToQueue(RtFrame frame)
        {
            _queue.Enqueue(ImageWriter.CreateData(frame));
        }

        public void Finish(Measurement measurement, int framesToCopy)
        {
            // Example: with 50 tasks queued, a request for 80 moves 50; a request for 20 moves the
            // 20 oldest and leaves 30 in the queue.
            framesToCopy = Math.Min(framesToCopy, _queue.Count);
            for (var index = 0; index < framesToCopy; index++)
            {
                if (_queue.TryDequeue(out var task))
                {
                    _iw.Add(task!);
                }
            }

            Finish(measurement, _iw);
        }
    }
}
