using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// A growing pool of frames of one size: frames are taken with Frame and given back with
/// ReturnFrame (RtFrame.ReleaseIntoPool); an empty pool makes a new frame.
/// </summary>
public class RtFramePool : IFrameReleasePool
{
    private readonly RtConcurrentBag<RtFrame> _pool = new(0, null);
    private BlockLayout _blockLayout;
    private BandCount _bandCount;
    private readonly LineWidth _lineWidth;
    private BandNames _bandNames;
    private int[] _bands;

    public RtFramePool(BandCount bandCount, LineWidth lineWidth, BandNames bandNames, int blocks, int initialSize = 300)
    {
        _bandCount = bandCount;
        _lineWidth = lineWidth;
        _bandNames = bandNames;
        _blockLayout = new BlockLayout(lineWidth, blocks);
        InitialSize = initialSize;
        for (var i = 0; i < initialSize; i++)
            _pool.Add(CreateFrame(_blockLayout, bandCount, lineWidth, bandNames));
    }

    public int InitialSize { get; }

    protected virtual RtFrame CreateFrame(BlockLayout blockLayout, BandCount bandCount, LineWidth lineWidth, BandNames bandNames)
    {
        return new RtFrame(blockLayout, bandCount, lineWidth, bandNames, this);
    }

    public RtFrame Frame(int chunk = 0)
    {
        var frame = _pool.Dequeue();
        if (frame == null || frame.Rows.Value != _bandCount.Value)
        {
            frame = CreateFrame(_blockLayout, _bandCount, _lineWidth, _bandNames);
            // A frame of the optimized bands still reads a band by its camera index.
            if (_bands != null) frame.Optimize(_bands);
            return frame;
        }
        frame.Pool = this;
        return frame;
    }

    public void ReturnFrame(RtFrame realtimeFrame)
    {
        _pool.Add(realtimeFrame);
    }

    public void CleanUp()
    {
        foreach (var frame in _pool)
            frame.CleanUp();
        _pool.CleanUp();
    }

    /// <summary>
    /// From now on frames hold only the given bands; pooled frames of the old size are dropped.
    /// </summary>
    public void Optimize(int[] optimizedIncIdxArray)
    {
        _bands = optimizedIncIdxArray;
        _bandCount = new BandCount(optimizedIncIdxArray.Length);
        _bandNames = _bandNames?.Count > optimizedIncIdxArray.DefaultIfEmpty(-1).Max() ? _bandNames.FromBands(optimizedIncIdxArray) : _bandNames;
        CleanUp();
    }

    public bool IsFixedPool => false;
}
