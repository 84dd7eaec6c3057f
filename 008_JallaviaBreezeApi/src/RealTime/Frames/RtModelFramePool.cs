/*
 * Pool of model frames for one analysis, all built with the same layout, band names and type and
 * each linked back to this pool. It preallocates initialSize frames, 300 by default. Frame ignores
 * the chunk, takes a frame from the bag and creates a new one when the bag yields null, so the
 * pool can grow past its initial size. ReturnFrame puts frames back for reuse.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Frames;

public class RtModelFramePool : IFrameReleasePool
{
    private readonly RtConcurrentBag<RtModelFrame> _pool = new (0, null);
    private readonly LineWidth _frameColumns;
    private readonly BlockLayout _blockLayout;
    private readonly Analyse _analyse;
    private readonly IList<string> _bandNames;
    private readonly RtModelFrame.ModelFrameType _modelFrameType;
    private readonly int _initialSize;

    public RtModelFramePool(LineWidth frameColumns, int blocks, Analyse analyse, IList<string> bandNames, RtModelFrame.ModelFrameType modelFrameType, int initialSize = 300)
    {
        _frameColumns = frameColumns;
        _blockLayout = new BlockLayout(_frameColumns, blocks);
        _analyse = analyse;
        _bandNames = bandNames;
        _modelFrameType = modelFrameType;
        _initialSize = initialSize;

        for (int i = 0; i < initialSize; i++)
        {
            _pool.Add(new RtModelFrame(_blockLayout, analyse, bandNames, frameColumns, this, modelFrameType));
        }
    }

    /// <summary>
    /// Explicit interface member that returns the same frame typed as RtFrame.
    /// </summary>
    RtFrame IFrameReleasePool.Frame(int chunk) => Frame(chunk);

    public RtModelFrame Frame(int chunk)
    {
        var modelFrame = _pool.Dequeue();

        if (modelFrame == null)
        {
            // A new frame is linked to this pool, so returning it later adds it to the bag.
            return new RtModelFrame(_blockLayout, _analyse, _bandNames, _frameColumns, this, _modelFrameType);
        }

        return modelFrame;
    }

    public void ReturnFrame(RtFrame realtimeFrame)
    {
        // The cast accepts only RtModelFrame; any other RtFrame throws InvalidCastException.
        _pool.Add((RtModelFrame)realtimeFrame);
    }

    public void CleanUp()
    {
        // Only frames currently in the bag are cleaned; frames still handed out are not touched.
        foreach (var frame in _pool)
        {
            frame.CleanUp();
        }

        _pool.CleanUp();
    }

    /// <summary>
    /// The first band is named from the analysis Uid and category factor Uid, empty after the
    /// underscore when there is no category factor; each property factor adds a band and makes the
    /// type Combined, so two property factors give three bands.
    /// </summary>
    public static RtModelFramePool FromClassification(LineWidth frameColumns, int blocks, Analyse analyse)
    {
        var modelFrameType = RtModelFrame.ModelFrameType.Classification;
        var bandNames = new List<string> { analyse.Uid + "_" + analyse.CategoryFactor?.Uid };

        foreach (var propertyFactor in analyse.PropertyFactors)
        {
            modelFrameType = RtModelFrame.ModelFrameType.Combined;
            bandNames.Add(analyse.Uid + "_" + propertyFactor.Uid);
        }

        return new RtModelFramePool(frameColumns, blocks, analyse, bandNames, modelFrameType);
    }

    public void Optimize(int[] optimizedIncIdxArray)
    {
        throw new Exception("Not implemented");
    }

    public int InitialSize => _initialSize;

    public bool IsFixedPool => false;
}
