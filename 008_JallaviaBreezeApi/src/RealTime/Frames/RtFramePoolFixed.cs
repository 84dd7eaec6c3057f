/*
 * Preallocates one RtFrame per chunk, all sharing a single BlockLayout, and hands back the same
 * instance for a chunk every time. ReturnFrame and CleanUp do nothing, so frames are never
 * recycled or freed through this pool. Optimize resizes frames to a reduced band set in place.
 */
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Frames;

public class RtFramePoolFixed : IFrameReleasePool
{
    private readonly RtFrame[] _realtimeFrames;

    public RtFramePoolFixed(BandCount bandCount, LineWidth lineWidth, BandNames bandNames, int chunks, int blocks)
    {
        _realtimeFrames = new RtFrame[chunks];
        BlockLayout blockLayout = new BlockLayout(lineWidth, blocks);
        for (int i = 0; i < _realtimeFrames.Length; i++)
        {
            _realtimeFrames[i] = new RtFrame(blockLayout, bandCount, lineWidth, bandNames, this);
        }
    }

    public RtFrame Frame(int chunk)
    {
        // The chunk must lie in 0 to chunks - 1; the same frame object is returned on every call.
        return _realtimeFrames[chunk];
    }

    public int InitialSize => _realtimeFrames.Length;

    public bool IsFixedPool => true;

    public void ReturnFrame(RtFrame realtimeFrame)
    {
    }

    public void CleanUp()
    {
    }

    public void Optimize(int[] optimizedIncIdxArray)
    {
        BandCount bandCount = new BandCount(optimizedIncIdxArray.Length);

        for (int i = 0; i < _realtimeFrames.Length; i++)
        {
            // A frame is rebuilt only when its row count differs; for example, three indexes turn
            // a 224-row frame into a 3-row frame that keeps its layout, columns and band names.
            if (_realtimeFrames[i].Rows.Value != bandCount.Value)
            {
                _realtimeFrames[i] = new RtFrame(_realtimeFrames[i].GetBlockLayout(), bandCount,
                    _realtimeFrames[i].Columns,
                    _realtimeFrames[i].BandNames, this);
            }

            _realtimeFrames[i].Optimize(optimizedIncIdxArray);
        }
    }
}
