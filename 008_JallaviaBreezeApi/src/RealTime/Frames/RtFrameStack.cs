/*
 * Groups the frames derived from one captured line (raw, radiance, reflectance, absorbance, model
 * and named frames) and returns them to their pools by reference count. An RtFrameStack starts
 * with usage 1; consumers raise and lower the count atomically, and when it reaches zero while the
 * stack is not Locked, every pooled frame is released and the maps are cleared. RtFrameStackList
 * holds a run of stacks, collects per-stack frames of a chosen kind, releases the stacks together
 * and averages spectra over a spatial region. RealtimeFrameList copies frames into one flat float
 * array, whole or pixel by pixel.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using NLog;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.RealTime.Frames;

public class RtFrameStack
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Set through RawValuesFrame so that Width and BandCount follow the raw frame.
    /// </summary>
    private RtFrame _rawValuesFrame;
    /// <summary>
    /// Dropped on release but not returned to any pool.
    /// </summary>
    public FloatFrame PredictionFrame;

    /// <summary>
    /// Keyed by analysis Uid, so a stack holds at most one model frame per analysis and a later add
    /// replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, RtModelFrame> _modelFrames = [];
    private readonly Dictionary<string, RtFrame> _frameHashMap = [];

    /// <summary>
    /// Starts at 1 so the creator holds the first reference; the frames are released when it
    /// reaches 0 or less.
    /// </summary>
    private int _usage = 1;
    /// <summary>
    /// Serializes ReleaseFramesNoUsage, which both ReleaseFrames and UnlockAndReleaseIfNoUsage can
    /// reach.
    /// </summary>
    private readonly object _releaseLock = new();

    public RtFrameStack(RtFrame rawValuesFrame = null)
    {
        RawValuesFrame = rawValuesFrame;
    }

    public RtFrameStack(RtFrame rawValuesFrame, RtFrame absorbanceFrame, RtModelFrame modelFrame) : this(rawValuesFrame)
    {
        AbsorbanceFrame = absorbanceFrame;
        AddModelFrame(modelFrame);
    }

    public PixelLineWithTimestamp PixelLine { get; set; }
    public long UtcTicks => PixelLine.InTime;
    public float Temperature => PixelLine.Temperature;
    public int CameraId => PixelLine.CameraId;

    public RawFrame CameraFrame { get; set; }

    public RtFrame RawValuesFrame
    {
        get => _rawValuesFrame;
        set
        {
            _rawValuesFrame = value;

            // Assigning null keeps the previous Width and BandCount.
            if (_rawValuesFrame != null)
            {
                Width = _rawValuesFrame.Columns;
                BandCount = _rawValuesFrame.Rows;
            }
        }
    }

    public RtFrame RadianceFrame { get; set; }
    public RtFrame ReflectanceFrame { get; set; }
    public RtFrame AbsorbanceFrame { get; set; }

    /// <summary>
    /// A null convertTo returns defaultFrame, and so does a missing frame of the requested kind;
    /// for example, Reflectance with no ReflectanceFrame yields defaultFrame.
    /// </summary>
    public RtFrame GetFrame(RtWorkflow.ReferenceConvertTo? convertTo, RtFrame defaultFrame)
    {
        if (convertTo == null)
            return defaultFrame;

        return convertTo.Value switch
        {
            RtWorkflow.ReferenceConvertTo.None => RawValuesFrame ?? defaultFrame,
            RtWorkflow.ReferenceConvertTo.Radiance => RadianceFrame ?? defaultFrame,
            RtWorkflow.ReferenceConvertTo.Reflectance => ReflectanceFrame ?? defaultFrame,
            RtWorkflow.ReferenceConvertTo.Absorbance => AbsorbanceFrame ?? defaultFrame,
            _ => defaultFrame,
        };
    }

    public void AddModelFrame(RtModelFrame frame)
    {
        _modelFrames[frame.Analyse.Uid] = frame;
    }

    public void AddFrame(string id, RtFrame frame)
    {
        _frameHashMap[id] = frame;
    }

    public RtModelFrame ModelFrame(Analyse analyse, bool throwIfMissing = false)
    {
        return ModelFrame(analyse.Uid, throwIfMissing);
    }

    /// <summary>
    /// Uses the TryGetValue lookup; when the Uid is absent it either throws ModelNotFoundException
    /// or logs a debounced trace and returns null, and the message carries the current usage
    /// because release clears the model frames.
    /// </summary>
    public RtModelFrame ModelFrame(string analyseUid, bool throwIfMissing = false)
    {
        if (_modelFrames.TryGetValue(analyseUid, out var frame))
        {
            return frame;
        }

        string message = $"No model frame found for analysis UID '{analyseUid}', usage = {Usage}";

        if (throwIfMissing)
        {
#pragma warning disable BANP1001
            throw new ModelNotFoundException(message);
#pragma warning restore BANP1001
        }

        Logger.TraceDebounced(message);

        return null;
    }

    public RtFrame GetFrame(string id)
    {
        // The dictionary indexer throws KeyNotFoundException for an unknown id, including every id
        // once the stack has been released.
        return _frameHashMap[id];
    }

    public LineWidth Width { get; private set; }
    public BandCount BandCount { get; private set; }

    /// <summary>
    /// Chooses absorbance, then reflectance, then raw; RadianceFrame is never picked here.
    /// </summary>
    public RtFrame ReferenceOrRawFrame => AbsorbanceFrame ?? ReflectanceOrRawFrame;
    public RtFrame ReflectanceOrRawFrame => ReflectanceFrame ?? RawValuesFrame;

    public int IncreaseUsage(int steps = 1)
    {
        // Returns the count after the change, letting the caller see who took it to zero.
        return Interlocked.Add(ref _usage, steps);
    }

    public int DecreaseUsage(int steps = 1)
    {
        return Interlocked.Add(ref _usage, -steps);
    }

    public int Usage
    {
        get => Volatile.Read(ref _usage);
        set => Volatile.Write(ref _usage, value);
    }

    /// <summary>
    /// While true, reaching zero usage does not release the frames; UnlockAndReleaseIfNoUsage
    /// performs the release later.
    /// </summary>
    public bool Locked { get; set; }

    /// <summary>
    /// Returns true whenever the count drops to 0 or below, even if Locked skipped the release; for
    /// example usage 2 gives false on the first call and true on the second.
    /// </summary>
    public bool ReleaseFrames(int steps = 1)
    {
        var remainingUsage = DecreaseUsage(steps);
        if (remainingUsage <= 0)
        {
            ReleaseFramesNoUsage();
            return true;
        }

        return false;
    }

    public void UnlockAndReleaseIfNoUsage()
    {
        // Clears the lock first so a stack whose count reached zero while locked is released now.
        Locked = false;
        if (Usage <= 0)
        {
            ReleaseFramesNoUsage();
        }
    }

    private void ReleaseFramesNoUsage()
    {
        // RadianceFrame and References are left as they are. Each field is nulled after release,
        // so a second pass under the lock releases nothing twice.
        lock (_releaseLock)
        if (!Locked)
        {
            ReuseCameraFrame();

            if (_rawValuesFrame != null)
            {
                _rawValuesFrame.ReleaseIntoPool();
                _rawValuesFrame = null;
            }

            if (ReflectanceFrame != null)
            {
                ReflectanceFrame.ReleaseIntoPool();
                ReflectanceFrame = null;
            }

            if (AbsorbanceFrame != null)
            {
                AbsorbanceFrame.ReleaseIntoPool();
                AbsorbanceFrame = null;
            }

            if (_modelFrames != null)
            {
                foreach (var frame in _modelFrames.Values)
                {
                    frame.ReleaseIntoPool();
                }

                // Clearing keeps a repeated release from returning the same model frames to their
                // pool again.
                _modelFrames.Clear();
            }

            // Entries are removed from _frameHashMap after release, so GetFrame(id) no longer
            // returns frames that are back in their pool.
            foreach (var frame in _frameHashMap)
            {
                frame.Value.ReleaseIntoPool();
            }

            _frameHashMap.Clear();

            PredictionFrame = null;
        }
    }

    public void ReuseCameraFrame()
    {
        // Hands the camera buffer back and drops it; a second call finds null and does nothing.
        CameraFrame?.Reuse();
        CameraFrame = null;
    }

    /// <summary>
    /// Frees the camera buffer and pixel line data while the derived frames stay usable.
    /// </summary>
    public void Optimize()
    {
        ReuseCameraFrame();
        PixelLine?.ClearData();
    }

    /// <summary>
    /// Keeps only the listed bands in the absorbance, reflectance and raw frames and sets BandCount
    /// to the index count, for example indexes {4, 10, 20} give BandCount 3; radiance and model
    /// frames keep every band.
    /// </summary>
    public void Optimize(int[] indexesUsedForSegmentation)
    {
        Optimize();

        AbsorbanceFrame?.ReduceBands(indexesUsedForSegmentation);
        ReflectanceFrame?.ReduceBands(indexesUsedForSegmentation);
        _rawValuesFrame?.ReduceBands(indexesUsedForSegmentation);
        
        BandCount = new BandCount(indexesUsedForSegmentation.Length);
    }

    public int PixelCountWithSample { get; set; }

    /// <summary>
    /// FrameNumber, UtcTicks, Temperature and CameraId all read PixelLine, so it must be set before
    /// they are used.
    /// </summary>
    public long FrameNumber => PixelLine.FrameNumber;

    public bool HasModelFrames => _modelFrames.Count > 0;

    public Dictionary<string, RtModelFrame> ModelFrames => _modelFrames;

    public RtReference References { get; set; }

    public class ModelNotFoundException(string message) : Exception(message);
}

/// <summary>
/// Ordered list of stacks, expected in capture order since dropped-frame counting compares first
/// and last frame numbers.
/// </summary>
public class RtFrameStackList : List<RtFrameStack>
{
    public RtFrameStackList()
    {
    }

    public RtFrameStackList(int capacity) : base(capacity)
    {
    }

    public SkiaSharp.SKRect? BoundingBox { get; set; }

    public bool Empty => Count == 0;

    /// <summary>
    /// Width and BandCount come from the first stack, so an empty list throws from the List
    /// indexer.
    /// </summary>
    public virtual LineWidth Width => this[0].Width;

    public BandCount BandCount => this[0].BandCount;

    public RtFrameStack GetFirstOrNull()
    {
        return Count > 0 ? this[0] : null;
    }

    public RealtimeFrameList RawFrameList()
    {
        return ToFrameList(x => x.RawValuesFrame);
    }

    public RealtimeFrameList ReferenceOrRawFrameList()
    {
        return ToFrameList(x => x.ReferenceOrRawFrame);
    }

    public RealtimeFrameList ReflectanceOrRawFrameList()
    {
        return ToFrameList(x => x.ReflectanceOrRawFrame);
    }

    public RealtimeFrameList GetFrames(string id)
    {
        return ToFrameList(x => x.GetFrame(id));
    }

    /// <summary>
    /// Stacks whose selector returns null are skipped, so the result can be shorter than Count and
    /// its indexes may no longer match stack indexes.
    /// </summary>
    private RealtimeFrameList ToFrameList(Func<RtFrameStack, RtFrame> func)
    {
        var realtimeFrameList = new RealtimeFrameList(Count);

        for (int i = 0; i < Count; i++)
        {
            var frame = func(this[i]);
            if (frame != null)
            {
                realtimeFrameList.Add(frame);
            }
        }

        return realtimeFrameList;
    }


    /// <summary>
    /// Unlike GetFrames, keeps one entry per stack and throws if any stack lacks the id.
    /// </summary>
    public List<RtFrame> FrameList(string id)
    {
        return this.Select(x => x.GetFrame(id)).ToList();
    }

    public RtModelFrame[] ModelFrameArray(Analyse analyse, RtModelFrame[] array)
    {
        return ModelFrameArray(analyse.Uid, array);
    }

    /// <summary>
    /// Reuses the caller's array when its length matches Count; missing model frames become null
    /// entries, keeping indexes aligned with stacks.
    /// </summary>
    public RtModelFrame[] ModelFrameArray(string analyseUid, RtModelFrame[] array)
    {
        if (array == null || array.Length != Count)
        {
            array = new RtModelFrame[Count];
        }

        for (int i = 0; i < Count; i++)
        {
            array[i] = this[i].ModelFrame(analyseUid);
        }

        return array;
    }

    public RealtimeFrameList ModelFrames(Analyse analyse)
    {
        return ModelFrames(analyse.Uid);
    }

    public RealtimeFrameList ModelFrames(string analyseUid)
    {
        var realtimeFrameList = new RealtimeFrameList(Count);

        for (int i = 0; i < Count; i++)
        {
            // Null frames are added too, so entry i always belongs to stack i.
            realtimeFrameList.Add(this[i].ModelFrame(analyseUid));
        }

        return realtimeFrameList;
    }

    /// <summary>
    /// Releases every stack even after one reports remaining usage, and returns true only if all of
    /// them reached zero.
    /// </summary>
    public bool ReleaseFrameStacksNoClear(int steps = 1)
    {
        var allReleased = true;

        for (int i = 0; i < Count; i++)
        {
            if (!this[i].ReleaseFrames(steps))
            {
                allReleased = false;
            }
        }

        return allReleased;
    }

    public void ReleaseFrameStacks(int steps = 1)
    {
        // The list is cleared only when every stack reached zero; otherwise all stacks stay in the
        // list.
        if (ReleaseFrameStacksNoClear(steps))
        {
            Clear();
        }
    }

    public void IncreaseUsage(int steps = 1)
    {
        for (int i = 0; i < Count; i++)
        {
            this[i].IncreaseUsage(steps);
        }
    }

    /// <summary>
    /// Frame numbers 100 to 109 with 8 stacks give span 10 and 2 dropped frames; a non-positive
    /// span, or more stacks than the span, gives 0.
    /// </summary>
    public FrameCount GetNumberOfDroppedFrames()
    {
        if (Count > 0)
        {
            long diff = this.Last().FrameNumber - this.First().FrameNumber + 1;
            if (diff > 0)
            {
                return new FrameCount((int)Math.Max(diff - Count, 0));
            }
        }

        return new FrameCount(0);
    }

    public float[][] CalculateAverages(ISpatialObject spatialObject, double[] averageVector = null)
    {
        return CalculateAverageProfile(this, spatialObject, averageVector);
    }

    /// <summary>
    /// Checks only the first stack, so it relies on all stacks carrying the same model frames.
    /// </summary>
    public bool HasModelFrames => Count > 0 && this[0].HasModelFrames;

    public int OverlappingFrames { get; internal set; }

    /// <summary>
    /// Reads only the first stack's model frames, throws on an empty list, and sorts the result by
    /// Analyse.Index.
    /// </summary>
    public List<Analyse> GetAnalysis(bool onlyClassification = false)
    {
        var analyseList = new List<Analyse>();

        foreach (var modelFrame in this[0].ModelFrames.Values)
        {
            if (modelFrame != null && modelFrame.Analyse != null)
            {
                if (!onlyClassification || modelFrame.Analyse.Method.IsClassification)
                {
                    analyseList.Add(modelFrame.Analyse);
                }
            }
        }

        analyseList.Sort((x, y) => x.Index.CompareTo(y.Index));

        return analyseList;
    }

    /// <summary>
    /// Treats spatial row y as stack index y and column x as pixel x, sums the spectrum of every
    /// covered pixel and divides by the pixel count; the result is a single-row jagged array.
    /// </summary>
    public static float[][] CalculateAverageProfile(RtFrameStackList frameStackList, ISpatialObject spatialObject,
        double[] averageVector = null)
    {
        var frames = frameStackList.ReferenceOrRawFrameList();
        // An empty frame list has no band count, so it yields a single empty row.
        int bands = frames.Count > 0 ? frames.BandCount.Value : 0;

        if (frames.Count <= 0)
            return [new float[bands]];

        int frameCount = frames.Count;
        var result = new float[bands];

        if (averageVector != null)
        {
            // A supplied vector is reused as the accumulator, so after the call it holds sums
            // rather than averages and must have at least bands entries.
            Array.Clear(averageVector);
        }
        else
        {
            averageVector = new double[bands];
        }

        var blockLayout = frames[0].GetBlockLayout();
        var blockMap = blockLayout.Blocks;
        var blockOffsets = blockLayout.Offsets;

        int lastY = -1;
        int lastBlockIdx = -1;
        int validPointsCount = 0;

        float[] currentFrameArray = null;
        int currentBlockOffset = 0;

        spatialObject.ForEveryPixel(
            (x, y) =>
            {
                // Rows past the last stack are ignored and not counted.
                if (y >= frameCount) return;

                if (y != lastY)
                {
                    lastY = y;
                    // A new row means a new frame, so the cached block must be looked up again.
                    lastBlockIdx = -1;
                }

                // blockMap gives the block holding column x; the block's array is cached while
                // consecutive pixels stay in the same block.
                int blockIdx = blockMap[x];
                if (blockIdx != lastBlockIdx)
                {
                    var floatMatrix = frames[y].GetFloatMatrix((BlockIndex)blockIdx);
                    // Reads the raw array of the MathNet dense column-major storage; the cast
                    // requires the matrix to use dense storage.
                    currentFrameArray = ((MathNet.Numerics.LinearAlgebra.Storage.DenseColumnMajorMatrixStorage<float>)floatMatrix.Matrix.Storage).Data;
                    currentBlockOffset = blockOffsets[blockIdx];
                    lastBlockIdx = blockIdx;
                }

                var frameSpan = currentFrameArray.AsSpan();
                // Each pixel's bands are contiguous; with 3 bands, block offset 128 and x 130, the
                // profile is floats 6 to 8 of the block.
                int startIdx = (x - currentBlockOffset) * bands;
                var profile = frameSpan.Slice(startIdx, bands);

                validPointsCount++;
                for (int i = 0; i < bands; i++)
                {
                    averageVector[i] += profile[i];
                }
            });

        // If no pixel fell on a frame, result stays all zeros.
        if (validPointsCount > 0)
        {
            double factor = 1.0 / validPointsCount;
            for (int i = 0; i < bands; i++)
            {
                result[i] = (float)(averageVector[i] * factor);
            }
        }

        return [result];
    }

    public void Optimize()
    {
        for (int i = 0; i < Count; i++)
        {
            this[i].Optimize();
        }
    }

    public class RealtimeFrameList : List<RtFrame>
    {
        public RealtimeFrameList(int size = 0) : base(size)
        {
        }

        public RealtimeFrameList(List<RtFrame> frames) : base(frames)
        {
        }

        public LineWidth Width => this[0].Columns;
        public BandCount BandCount => this[0].Rows;
        public BandNames BandNames => this[0].BandNames;
        public BlockLayout BlockLayout => this[0].GetBlockLayout();

        /// <summary>
        /// Returns the number of floats written; destination must be large enough. With a spatial
        /// object it copies each covered pixel's bands in ForEveryPixel order; without one it
        /// copies every block matrix of every frame in order.
        /// </summary>
        public int CopyTo(float[] destination, ISpatialObject spatialObject = null)
        {
            if (Count == 0)
                return 0;

            var countOfBands = BandCount.Value;
            int destIdx = 0;

            if (spatialObject != null)
            {
                spatialObject.ForEveryPixel((x, y) =>
                {
                    if (y >= Count) return;
                    var frame = this[y];
                    var blockLayout = frame.GetBlockLayout();

                    // Each frame's own layout is used, so frames need not share one.
                    var blockIndex = blockLayout.GetBlockIndexFor((PixelIndex)x);
                    var inBlockIndex = blockLayout.GetIndexWithinBlockFor((PixelIndex)x);

                    var frameSpan = frame.GetFloatMatrixByIndex(blockIndex.Index).Data.AsSpan();
                    var sourceSpan = frameSpan.Slice(inBlockIndex * countOfBands, countOfBands);

                    sourceSpan.CopyTo(destination.AsSpan(destIdx, countOfBands));
                    destIdx += countOfBands;
                });
            }
            else
            {
                foreach (var rtFrame in this)
                {
                    foreach (var fm in rtFrame.FloatMatrices)
                    {
                        var sourceSpan = fm.Data.AsSpan();
                        sourceSpan.CopyTo(destination.AsSpan(destIdx, sourceSpan.Length));
                        destIdx += sourceSpan.Length;
                    }
                }
            }

            return destIdx;
        }

        public float[] Flatten(ISpatialObject spatialObject = null)
        {
            if (Count == 0)
                return [];

            // For example 10 frames, width 640 and 3 bands give 19200 floats; a spatial object
            // covering fewer pixels leads to a trimmed copy.
            int maxCapacity = Count * Width.Value * BandCount.Value;
            float[] points = new float[maxCapacity];

            int actualSize = CopyTo(points, spatialObject);

            return actualSize == maxCapacity ? points : points.AsSpan(0, actualSize).ToArray();
        }
    }
}
