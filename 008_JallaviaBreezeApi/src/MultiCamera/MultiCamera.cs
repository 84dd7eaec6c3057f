/*
 * Presents several cameras as one camera that the capture pipeline can drive like a single device.
 * Each camera fills its own CameraFrameQueue on a background task. Capture takes one frame from
 * every queue per output line, copies the first camera's timing into a shared output line, and
 * lets the subclass merge the pixel data into that line. It then returns the frames for reuse and
 * passes the line to the callback. The subclasses place cameras side by side, stack their bands at
 * a common width, or leave frames unmerged. Settings are written to every camera, while most
 * read-only values come from the first camera.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.MultiCamera;

/// <summary>
/// Subclasses are built through Create, which picks one by mode and passes the matching mode to the
/// private constructor.
/// </summary>
public abstract class MultiCamera : Camera
{
    /// <summary>
    /// Always cameras[0], so the list must hold at least one camera; most pass-through properties
    /// read from it.
    /// </summary>
    public readonly ICamera Camera1;
    public readonly List<ICamera> Cameras;
    public readonly MotorDriver Motor;
    public readonly MultiCameraMode Mode;
    /// <summary>
    /// A zero spread means all cameras share the same motor start position, which allows one shared
    /// wait in SynchronizeWithMotor and the drift limit in the constructor.
    /// </summary>
    private readonly float _maxOffsetDiff;
    /// <summary>
    /// Holds one frame per camera in the same order as Cameras and _cameraFrameQueues; it is
    /// refilled and emptied on every Capture iteration.
    /// </summary>
    private readonly RawFrame[] rawFrames;
    /// <summary>
    /// Reused for every callback. The Parallel and Scale constructors allocate its buffer at the
    /// merged size.
    /// </summary>
    private PixelLineWithTimestamp _baseFrame;

    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Called once per output line with frames in camera order, after the timing fields of
    /// _baseFrame are set; it writes the merged pixels into _baseFrame.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected abstract void MergeFramesAccordingToStrategy(RawFrame[] frames);

    public static bool IsMulti(MultiCameraMode mode) => !IsSingle(mode);
    public static bool IsMerged(MultiCameraMode mode) => !IsSingle(mode) && !mode.Equals(MultiCameraMode.SeparateFiles);
    public static bool IsSingle(MultiCameraMode mode) => mode.Equals(MultiCameraMode.None) || mode.Equals(MultiCameraMode.Single);

    /// <summary>
    /// Only the nested subclasses can call this constructor, because it is private.
    /// </summary>
    private MultiCamera(IRuntime runtime, List<ICamera> cameras, MotorDriver motor, MultiCameraMode mode) : base(runtime)
    {
        Cameras = cameras;
        Motor = motor;
        Mode = mode;
        Camera1 = cameras[0];
        // Target frame width for each queue. For example, cameras 640 and 1024 wide give 1664 for
        // Parallel, 640 for ScaleDown, 1024 for ScaleUp and 0 for SeparateFiles; any other mode
        // throws.
        var imageWidth = mode switch
        {
            MultiCameraMode.Parallel => Cameras.Sum(c => c.ImageWidth),
            MultiCameraMode.ScaleDown => Cameras.Min(c => c.ImageWidth),
            MultiCameraMode.ScaleUp => Cameras.Max(c => c.ImageWidth),
            MultiCameraMode.SeparateFiles => 0,
            _ => throw new ArgumentException("Invalid multi camera mode")
        };
        _maxOffsetDiff = Cameras.Max(c => c.Offset) - Cameras.Min(c => c.Offset);
        var slowest = Cameras.Min(c => c.FrameRate);
        var maxFrameRate = Cameras.Max(c => c.FrameRate);
        // Relative spread of frame rates. For example, 100 and 100.5 give 0.005, which counts as
        // the same rate because it is not above 0.01.
        float frameRateDeviation = (maxFrameRate - slowest) / slowest;
        var sameFrameRate = frameRateDeviation <= 0.01f;
        Logger.Debug($"Multi-camera parameters: runtime RecordMode: {runtime.RecordMode}, maxOffsetDiff: {_maxOffsetDiff}, frameRateDeviation (fraction): {frameRateDeviation} (must be lower than {0.01f} for Multi-camera sync mitigation)");
        // The drift limit applies only when offsets are equal, rates match within 1% and the
        // runtime records timelapse; otherwise int.MaxValue leaves the queues effectively
        // unbounded.
        int queueSize = (_maxOffsetDiff == 0 && sameFrameRate && runtime.RecordMode.Equals(Jallavia.Hardware.Device.Util.RecordMode.Timelapse))
            ? runtime.MeasurementSettings.MultiCameraMaxAllowedDrift : int.MaxValue;
        if (queueSize < int.MaxValue)
        {
            Logger.Info($"Multi-camera sync mitigation enabled for cameras using the same frame rate and offset. Maximum allowed drift is set to {queueSize} frames.");
        }
        Cameras.ForEach(c =>
        {
            // Pairs each camera with the rate of the camera whose CameraId is one higher, wrapping
            // around, so CameraId is used as an index into Cameras. With two cameras, each one
            // pairs with the other.
            var next = Cameras[(c.CameraId + 1) % Cameras.Count];
            var frameQueue = new CameraFrameQueue(c, next.FrameRate, imageWidth, mode, queueSize, sameFrameRate);
            // Queues are added in Cameras order, so queue index i matches rawFrames[i] in Capture.
            _cameraFrameQueues.Add(frameQueue);            
        });
        rawFrames = new RawFrame[Cameras.Count];
    }
    /// <summary>
    /// Uses the reference camera if it is a line scanner, otherwise the first line scanner in the
    /// list, otherwise Camera1 without a frame-averaging count.
    /// </summary>
    public Speed GetRecordingSpeed()
    {
        var camera = ReferenceCamera;
        if (camera.Type == CameraCaptureType.LineScanner)
        {
            return new Speed(camera, camera.FramesToAverage);
        }
        foreach (var c in Cameras)
        {
            if(c.Type == CameraCaptureType.LineScanner)
            {
                return new Speed(c, c.FramesToAverage);
            }
        }
        return new Speed(Camera1);
    }
        
    public override string GetName => "Multi Camera: " + string.Join(" + ", Cameras.Select(c => c.GetName));
    public override string GetCameraType => "Multi Camera: " + string.Join(" + ", Cameras.Select(c => c.GetCameraType));
    public override bool Shutter => Camera1.Shutter;
    public override float Temperature => Camera1.Temperature;
    public override DataSize DataSize => Camera1.DataSize;
    public override Interleave Interleave => Camera1.Interleave;
    public override string RgbBands { get => Camera1.RgbBands; set => Camera1.RgbBands = value; }

    /// <summary>
    /// Compares camera types ignoring case, so "ABC" and "abc" count as one type.
    /// </summary>
    public bool EqualType => Cameras.Select(c => c.GetCameraType.ToLowerInvariant()).Distinct().Count() == 1;

    /// <summary>
    /// Reads return Camera1's value, while writes go to every camera.
    /// </summary>
    public override float IntegrationTime
    {
        get => Camera1.IntegrationTime;
        set => Cameras.ForEach(c => c.IntegrationTime = value);
    }

    public override float FrameRate
    {
        get => Camera1.FrameRate;
        set => Cameras.ForEach(c => c.FrameRate = value);
    }

    public override float MaxSignal => Cameras.Max(c => c.MaxSignal);
    protected virtual ICamera ReferenceCamera => Camera1;
    public override float FieldOfView => ReferenceCamera.FieldOfView;

    public override void CloseShutter()
    {
        Cameras.ForEach(c => c.CloseShutter());
    }

    public override void OnTakeWhiteReference()
    {
        Cameras.ForEach(c => c.OnTakeWhiteReference());
    }

    public override void OnWhiteReferenceTaken()
    {
        Cameras.ForEach(c => c.OnWhiteReferenceTaken());
    }

    /// <summary>
    /// True only when every camera holds a reference.
    /// </summary>
    public override bool HasReference => Cameras.All(c => c.HasReference);
    public override void Initialize(CommandArgs arguments){}
    
    public override long FrameNumber
    {
        get => Camera1.FrameNumber;
        set => Cameras.ForEach(c => c.FrameNumber = value);
    }

    public override void WaitUntilIgnoredFrames()
    {
        Cameras.ForEach(c => c.WaitUntilIgnoredFrames());
    }

    public override void WaitWhileCapturing(CancellationToken? token = null)
    {
        Cameras.ForEach(c => c.WaitWhileCapturing(token));
    }

    public override void OpenShutter()
    {
        Cameras.ForEach(c => c.OpenShutter());
    }

    public override void SetMotorForScan(MotorDriver motor)
    {
        Cameras.ForEach(c => c.SetMotorForScan(motor));
    }

    /// <summary>
    /// Each camera gets its own empty progress object, so the progress argument is not forwarded.
    /// </summary>
    public override void PreCaptureWarmup(IBreezeProgress progress)
    {
        Cameras.ForEach(c => c.PreCaptureWarmup(BreezeProgressImpl.CreateEmpty()));
    }

    /// <summary>
    /// Runs the cameras concurrently and returns after all of them finish.
    /// </summary>
    public override void PreCaptureFrames()
    {
        Cameras.AsParallel().ForAll(c => c.PreCaptureFrames());
    }

    public override void CaptureFrame()
    {
        Cameras.ForEach(c => c.CaptureFrame());
    }

    /// <summary>
    /// Stops the cameras first, then the base capture. The queues are then drained and their pools
    /// cleared.
    /// </summary>
    public override void StopCapture(CancellationToken? token = null)
    {
        Cameras.ForEach((c => c.StopCapture()));
        base.StopCapture(token);
        _cameraFrameQueues.ForEach(q => q.Stop());
    }

    /// <summary>
    /// With equal offsets, only the reference camera waits for the position, and then all cameras
    /// stop ignoring frames together. Otherwise, each camera waits at its own offset on a task that
    /// is not awaited, so this returns before they are positioned.
    /// </summary>
    public override void SynchronizeWithMotor(MotorDriver motor, float motorPosition)
    {
        if (_maxOffsetDiff == 0)
        {
            ReferenceCamera.WaitForCameraToReachStartPosition(motor, motorPosition + ReferenceCamera.Offset);
            Cameras.ForEach(c => c.StopIgnoringFrames());
        }
        else
        {
            Cameras.ForEach(c => Task.Run(() => c.SynchronizeWithMotor(motor, motorPosition + c.Offset)));
        }
    }

    /// <summary>
    /// One queue per camera, in Cameras order.
    /// </summary>
    public readonly List<CameraFrameQueue> _cameraFrameQueues = new();

    /// <summary>
    /// Runs until frameCount lines are delivered or ShouldStopCapture is set. It blocks on the
    /// slowest queue, so the output rate follows the paired frame supply.
    /// </summary>
    public override void Capture(Action<PixelLineWithTimestamp> action, int frameCount, ManualResetEventSlim captureStarted, bool ignoreFrames, bool isReferenceCapture)
    {
        ShouldStopCapture = false;
        // Each queue's capture runs on its own unawaited task, and all of them share the
        // captureStarted event.
        _cameraFrameQueues.ForEach(q =>
            Task.Run(() => q.Capture(ignoreFrames, frameCount, captureStarted))
        );
        // A continuous request becomes int.MaxValue iterations, so the loop ends only on a stop or
        // an exception.
        var adjustedFrameCount = FrameCount.IsContinuously(frameCount) ? int.MaxValue : frameCount;
        // Take throws InvalidOperationException once a queue has completed adding and is empty,
        // for example after CleanUp; the catch ends capture quietly.
        try
        {
            for (var i = 0; !ShouldStopCapture && adjustedFrameCount > i; i++)
            {
                // Blocks until every camera has delivered its next frame, which keeps the frames
                // aligned by index.
                for (var index = 0; index < rawFrames.Length; index++)
                {
                    rawFrames[index] = _cameraFrameQueues[index].Take();
                }
                var frame1 = rawFrames[0];
                // Frame number and timing come from the first camera only.
                _baseFrame.FrameNumber = frame1.PixelLine.FrameNumber;
                _baseFrame.InTime = frame1.PixelLine.InTime;
                _baseFrame.CameraDeltaToPreviousFrame = frame1.PixelLine.CameraDeltaToPreviousFrame;
                _baseFrame.CameraProcessTime = frame1.PixelLine.CameraProcessTime;
                MergeFramesAccordingToStrategy(rawFrames);
                // Frames go back to the pools before the callback runs; Return keeps a frame that
                // the queue still holds for duplicate or reduce handling.
                for (var index = 0; index < rawFrames.Length; index++)
                {
                    _cameraFrameQueues[index].Return(rawFrames[index]);
                }
                // The same _baseFrame instance is passed every time, and the next iteration
                // overwrites its data.
                action.Invoke(_baseFrame);
                
            }
        }
        catch (InvalidOperationException) { }
    }
   
    public override void PostCaptureFrames()
    {
        Cameras.AsParallel().ForAll(c => c.PostCaptureFrames());
    }

    /// <summary>
    /// Property prefixes are numbered from 1 in list order, such as Camera1 and Camera2.
    /// </summary>
    public override void AddSpecificProperties(MetaDictionary dictionary)
    {
        dictionary.Add("MultiCameraMode", Mode.ToString());
        var index = 1;
        Cameras.ForEach(c => AddProperties(dictionary, c, $"Camera{index++}"));
    }

    private static void AddProperties(MetaDictionary dictionary, ICamera camera, string name)
    {
        dictionary.Add(name + "MaxSignal", camera.MaxSignal);
        dictionary.Add(name + "FrameRate", camera.FrameRate);
        dictionary.Add(name + "Wavelength", camera.ImageHeight);
        dictionary.Add(name + "IntegrationTime", camera.IntegrationTime);
        dictionary.Add(name + "CameraName", camera.GetName);
        dictionary.Add(name + "Type", camera.GetCameraType);
        dictionary.Add(name + "PixelsPerLine", camera.ImageWidth);
        dictionary.Add(name + "FieldOfView", camera.FieldOfView);
        dictionary.Add(name + "RgbBands", camera.RgbBands);
        // A reflectance target is written only when it has a file.
        var reflectanceTarget = camera.ReflectanceTarget;
        if (reflectanceTarget?.File != null)
        {
            dictionary.Add(name + "ReflectanceTarget", reflectanceTarget.File);
        }
    }

    /// <summary>
    /// Maps a mode to its subclass. None, Single and any other unmapped mode throw
    /// NotImplementedException.
    /// </summary>
    public static MultiCamera Create(IRuntime runtime, MultiCameraMode mode, List<ICamera> cameras, MotorDriver motor)
    {
        MultiCamera multiCamera = mode switch
        {
            MultiCameraMode.Parallel => new MultiCameraParallel(runtime, cameras, motor),
            MultiCameraMode.ScaleUp => new MultiCameraScale(runtime, cameras, RawFrame.CombinationStrategy.ScaleUp, motor),
            MultiCameraMode.ScaleDown => new MultiCameraScale(runtime, cameras, RawFrame.CombinationStrategy.ScaleDown, motor),
            MultiCameraMode.SeparateFiles => new MultiCameraSeparateFiles(runtime, cameras, motor),
            _ => throw new NotImplementedException()
        };
        return multiCamera;
    }
    
    /// <summary>
    /// Places cameras side by side in one line; their widths add up and the band count is shared.
    /// </summary>
    public class MultiCameraParallel : MultiCamera
    {
        public override int ImageWidth { get; }
        public override int ImageHeight => Camera1.ImageHeight;
        public override string Wavelengths => Camera1.Wavelengths;

        public MultiCameraParallel(IRuntime runtime, List<ICamera> cameras, MotorDriver motor = null) :
            base(runtime, cameras, motor, MultiCameraMode.Parallel)
        {
            // Side-by-side placement needs equal band counts, so the first mismatch throws.
            var height = Camera1.ImageHeight;
            foreach (var c in cameras)
            {
                if (c.ImageHeight != height)
                {
                    throw new Exception(
                        $"Parallel mode: All cameras must have the same number of bands. Camera {c.GetName} has {c.ImageHeight} bands, which is not equal to {height} bands of the first camera.");
                }
            }

            ImageWidth = cameras.Sum(c => c.ImageWidth);
            // For example, widths 640 + 1024 = 1664 with 200 bands, where DataSize casts to 2,
            // give 1664 × 200 × 2 = 665,600 bytes.
            var data = new byte[ImageWidth * Camera1.ImageHeight * (int)Camera1.DataSize];
            _baseFrame = new PixelLineWithTimestamp(new DataBuffer(ref data));
        }
        
        protected override void MergeFramesAccordingToStrategy(RawFrame[] frames)
        {
            var frame1 = frames[0];
            var others = frames[1..];
            var flat = _baseFrame.PixelData.Data;
            frame1.MergeParallel(others, flat, ImageHeight);
        }
    }

    /// <summary>
    /// Stacks all cameras' bands into one line at the width of the narrowest camera (ScaleDown) or
    /// the widest camera (ScaleUp).
    /// </summary>
    public class MultiCameraScale : MultiCamera
    {
        public override int ImageWidth { get; }
        public override int ImageHeight { get; }
        public override string Wavelengths { get; }
        private readonly RawFrame.CombinationStrategy _strategy;    
        private readonly ICamera _referenceCamera;
        
        public MultiCameraScale(IRuntime runtime, List<ICamera> cameras, RawFrame.CombinationStrategy strategy, MotorDriver motor = null) : base(runtime, cameras, motor,  strategy == RawFrame.CombinationStrategy.ScaleUp ? MultiCameraMode.ScaleUp : MultiCameraMode.ScaleDown)
        {
            _strategy = strategy;
            // Also overrides ReferenceCamera, so FieldOfView and GetRecordingSpeed follow this
            // camera instead of Camera1.
            _referenceCamera = GetReferenceCamera(cameras, strategy);
            var width = _referenceCamera.ImageWidth;
            // Band counts add up, so cameras with 100 and 200 bands give a 300-band line.
            var height = cameras.Sum(c => c.ImageHeight);
            // Joins each camera's wavelength string with ';' in camera order.
            var wavelengths = new System.Text.StringBuilder();
            foreach (var c in cameras)
            {
                if(wavelengths.Length > 0)
                {
                    wavelengths.Append(';');
                }
                wavelengths.Append(c.Wavelengths);
            }
            Wavelengths = wavelengths.ToString();
            ImageHeight = height;
            ImageWidth = width;
            var data = new byte[width * height * (int)Camera1.DataSize];
            _baseFrame = new PixelLineWithTimestamp(new DataBuffer(ref data));
        }
        
        protected override void MergeFramesAccordingToStrategy(RawFrame[] frames)
        {
            var frame1 = frames[0];
            var others = frames[1..];
            var flat = _baseFrame.PixelData.Data;
            frame1.CombineIntoFrame(others, flat, ImageWidth, _strategy);
        }
        
        private static ICamera GetReferenceCamera(List<ICamera> cameras, RawFrame.CombinationStrategy strategy)
        {
            return strategy == RawFrame.CombinationStrategy.ScaleDown ? cameras.MinBy(c => c.ImageWidth) : cameras.MaxBy(c => c.ImageWidth);
        }
        
        protected override ICamera ReferenceCamera => _referenceCamera;
    }

    /// <summary>
    /// Keeps each camera's frames separate, so merging does nothing; the width is the widest
    /// camera's.
    /// </summary>
    public class MultiCameraSeparateFiles : MultiCamera
    {
        public override int ImageWidth { get; }
        public override int ImageHeight { get; }
        
        public MultiCameraSeparateFiles(IRuntime runtime, List<ICamera> cameras, Jallavia.Hardware.Device.Devices.Motors.MotorDriver motor = null) :
            base(runtime, cameras, motor, MultiCameraMode.SeparateFiles)
        {
            ImageWidth = cameras.Max(c => c.ImageWidth);
        }

        protected override void MergeFramesAccordingToStrategy(RawFrame[] frames)
        {
        }

        public override string Wavelengths => Camera1.Wavelengths;
    }
    
    /// <summary>
    /// Buffers one camera's frames between its capture callback and MultiCamera.Capture. It pairs
    /// its rate with another camera's by repeating or skipping frames, and can drop old frames to
    /// limit drift.
    /// </summary>
    public class CameraFrameQueue
    {
        public enum TakeMode { Normal, Duplicate, Reduce }
        
        /// <summary>
        /// Pool of reusable frames created at the merged width; frames come back here after use or
        /// when dropped.
        /// </summary>
        private readonly RtConcurrentQueue<RawFrame> _reuseQueue;

        private readonly ICamera _camera;
        private readonly Interleave _interleave;
        private readonly ByteOrder _byteOrder;
        private readonly bool _flipPixels;
        /// <summary>
        /// Uses the default FIFO backing, so Take returns the oldest captured frame.
        /// </summary>
        private readonly BlockingCollection<RawFrame> _concurrentQueue = new (); 
        private readonly TakeMode _mode;
        private readonly float _factor;
        /// <summary>
        /// Accumulator that tracks how far the frame pairing has advanced relative to _factor.
        /// </summary>
        private float _value;
        /// <summary>
        /// Frame kept across Take calls so it can be served again or recycled later; Return never
        /// recycles it.
        /// </summary>
        private RawFrame _lastFrame;
        private readonly int _maxQueueSize;
        private long _droppedFramesCount;
        private long _frameCount;
        
        public CameraFrameQueue(ICamera camera, float otherRate, int imageWidth, MultiCameraMode mode, int maxQueueSize, bool sameFrameRate)
        {
            _camera = camera;
            _interleave = camera.Interleave;
            _byteOrder = camera.ByteOrder;
            _flipPixels = camera.FlipPixels;
            _maxQueueSize = maxQueueSize;
            var width = camera.ImageWidth;
            _reuseQueue = new RtConcurrentQueue<RawFrame>(10, () =>
                RawHelper.CreateFrame(camera.DataSize, new BandCount(camera.ImageHeight),
                    new LineWidth(width), BandNames.FromCamera(camera), imageWidth));
            _reuseQueue.EnsureAtCapacity(0.1);
            // With equal rates, the mode stays Normal and _factor stays 0, so each Take gives a
            // fresh frame.
            if(sameFrameRate)
            {
                return;
            }
            var ourRate = camera.FrameRate;
            // Reduce applies only to a camera wider than the ScaleDown target; Duplicate applies
            // only to a camera narrower than the ScaleUp target.
            if (mode.Equals(MultiCameraMode.ScaleDown) && width > imageWidth)
            {
                _mode = TakeMode.Reduce;
                _factor = otherRate / ourRate;
            }
            else if (mode.Equals(MultiCameraMode.ScaleUp) && width < imageWidth)
            {
                _mode = TakeMode.Duplicate;
                _factor = ourRate / otherRate;
                // Starts at -1 so the first Take reaches 0 and fetches a frame instead of
                // recycling one.
                _value = -1f;
            }
        }
        
        /// <summary>
        /// Each line from the camera is copied into a pooled frame. If the queue is at its limit,
        /// the oldest frames are dropped and recycled first. For example, with a limit of 3 and 3
        /// waiting, one frame is dropped and then the new one is added.
        /// </summary>
        public void Capture(bool ignoreFrames, int frameCount, ManualResetEventSlim captureStarted)
        {
            _camera.Capture(l =>
            {
                var frame = GetFrame(in _reuseQueue, in l, _interleave, _byteOrder, _flipPixels);
                while(_concurrentQueue.Count >= _maxQueueSize) { // discard old frames to reduce drift
                    if (_concurrentQueue.TryTake(out var dropped)) {
                        Interlocked.Increment(ref _droppedFramesCount);
                        _reuseQueue.Add(dropped);
                    }
                }
                _concurrentQueue.Add(frame);
                _frameCount++;
            }, GetFrameCount(frameCount), captureStarted, ignoreFrames, false);
        }
        /// <summary>
        /// Asks the camera for extra frames to cover pairing. For example, 100 frames become 100 ×
        /// 2 + 2 = 202 for Reduce with factor 2, 100 + 2 = 102 for Duplicate with factor 2, and 100
        /// for Normal.
        /// </summary>
        private int GetFrameCount(int frameCount)
        {
            var factor = 1f;
            if (_mode == TakeMode.Reduce)
            {
                factor = _factor;
            }
            return (int)(frameCount * factor + Math.Ceiling(_factor));
        }

        public void Print(RawFrame frame){
            Console.WriteLine($"{_camera.CameraId}: frame: {frame.PixelLine.FrameNumber}, {frame[(WavelengthIndex)5, (PixelIndex)5]}, queue: {_concurrentQueue.Count}, reuse: {_reuseQueue.Count}");
        }
        
        /// <summary>
        /// Blocks until a frame is available; the mode decides whether a frame is fresh, repeated
        /// or skipped.
        /// </summary>
        public RawFrame Take()
        {
            return _mode switch
            {
                TakeMode.Duplicate => HandleDuplicate(),
                TakeMode.Reduce => HandleReduce(),
                _ => _concurrentQueue.Take()
            };
        }

        /// <summary>
        /// Serves one frame about _factor times. With factor 2: call 1 takes A, call 2 returns A
        /// again, and call 3 recycles A and takes B.
        /// </summary>
        private RawFrame HandleDuplicate()
        {
            if ((_value += 1f) >= _factor)
            {
                if (_lastFrame != null)
                {
                    _reuseQueue.Add(_lastFrame);
                }
                _lastFrame = null;
                _value -= _factor;
            }
            return _lastFrame ??= _concurrentQueue.Take();
        }
        
        /// <summary>
        /// Consumes frames until _value reaches _factor. With factor 2, it takes two frames and
        /// returns the second, and _value goes back to 0. The previous _lastFrame is recycled only
        /// when new frames will replace it.
        /// </summary>
        private RawFrame HandleReduce()
        {
            if (_lastFrame != null && _value < _factor)
            {
                _reuseQueue.Add(_lastFrame);
            }
            while (_value < _factor) {
                _lastFrame = _concurrentQueue.Take();
                _value++;
            }
            _value -= _factor;
            return _lastFrame;
        }

        /// <summary>
        /// Copies the line with the camera's interleave and byte order, and applies the camera's
        /// FlipPixels flag.
        /// </summary>
        private static RawFrame
            GetFrame(in RtConcurrentQueue<RawFrame> queue, in PixelLineWithTimestamp line, Interleave interleave, ByteOrder byteOrder, bool flipPixels)
        {
            var frame = queue.DequeueOrCreate();
            frame.CopyFromBuffer(line, interleave, byteOrder);
            if (flipPixels)
            {
                frame.FlipPixels();
            }
            return frame;
        }

        /// <summary>
        /// A frame that is still held as _lastFrame stays out of the pool until HandleDuplicate or
        /// HandleReduce releases it.
        /// </summary>
        public void Return(RawFrame frame)
        {
            if (frame != _lastFrame)
            {
                _reuseQueue.Add(frame);
            }
        }

        public long DroppedFramesCount => _droppedFramesCount;
        public long TotalFramesCount => _frameCount;
        /// <summary>
        /// Logs drop statistics only when the drift limit was active.
        /// </summary>
        public void Stop() {
            if (_maxQueueSize < int.MaxValue) {
                Logger.Info($"Multi-camera sync mitigation for {_camera.GetName} ({_camera.CameraId}): {DroppedFramesCount} of {TotalFramesCount} frames dropped to reduce drift. ");
            }
            // Discards queued frames without returning them to the pool, then clears the pool.
            while (_concurrentQueue.TryTake(out var _)){}
            _reuseQueue.Clear();
        }

        /// <summary>
        /// Completing adding makes a blocked or later Take throw InvalidOperationException once the
        /// queue is empty, which ends MultiCamera.Capture.
        /// </summary>
        public void CleanUp()
        {
            _reuseQueue.CompleteAdding();
            _concurrentQueue.CompleteAdding();
        }
    }
    
    public enum MultiCameraMode
    {
        None, Parallel, ScaleUp, ScaleDown, Single, SeparateFiles, Sequentiel
    }
    
    /// <summary>
    /// Only Single keeps its camera index; every other mode is stored with Index 0.
    /// </summary>
    public record MultiCameraSetting(MultiCameraMode Mode, int Index = 0)
    {
        public static MultiCameraSetting Parse(string value, int index = 0)
        {
            // None is passed as the fallback mode for ToEnum.
            var mode = value.ToEnum(MultiCameraMode.None);
            return mode == MultiCameraMode.Single ? new MultiCameraSetting(mode, index) : new MultiCameraSetting(mode);
        }

        public override string ToString()
        {
            // Single prints with its index, such as "Single_2"; other modes print only their name.
            return Mode == MultiCameraMode.Single ? $"{Mode}_{Index}" : Mode.ToString();
        }
    }
}
