using System.Runtime.CompilerServices;
using Jallavia.Breeze.Api.Util.Measure;

namespace Jallavia.Breeze.Api.RealTime.Frames;

public static class FrameReleasePoolFields
{
    /// <summary>
    /// Number of frames the pool starts with.
    /// </summary>
    public const int InitialSize = 300;
}

/// <summary>
///     IFrameReleasePool provides a manager (pool) for the realtime frame -- RealtimeFrame
/// </summary>
public interface IFrameReleasePool
{
    /// <summary>
    ///     Returns a realtime frame possibly from a pool. In case no frame is available a new instance will be created.
    /// </summary>
    RtFrame Frame(int chunk = 0);

    /// <summary>
    ///     Provide the pool with a RealtimeFrame to reuse.
    /// </summary>
    void ReturnFrame(RtFrame realtimeFrame);

    /// <summary>
    ///     Realtime cleanup (remove each realtimeFrame not returned into the queue)
    /// </summary>
    void CleanUp();

    /// <summary>
    /// The argument is an index array that tunes the pooled frames.
    /// </summary>
    void Optimize(int[] optimizedIncIdxArray);

    /// <summary>
    /// Indicates whether the pool is fixed.
    /// </summary>
    bool IsFixedPool { get; }
}
