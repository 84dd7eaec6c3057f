using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime;

/**
 * Common interface for all features implementing a realtime method. This interface should be used
 * to implement realtime functions called for means that should be applied to each frame. It should
 * keep a state regarding the blocks since the values are not derived from a global procedure (and
 * thus independent from other blocks/threads).
 *
 * This interface is pretty well tuned for evaluation pipelines, i.e. pipelines that should be
 * executed for each loaded frame.
 *
 * All realtime modules should implement this class.
 *
 * The execution (apply) do not return any values E.g. feed the realtimeIndex floatMatrix with
 * values.
 */
public interface IRtModule
{
    /// <summary>
    ///     Apply the RealTime influence on the frame; feed the floatMatrix realtimeIndex with values
    /// </summary>
    /// <param name="block"> Index of the current block. Is to be used for splitting the load in the algorithm. Used for
    ///     removing Sample from global segmentation floatMatrix </param>
    void Apply(FloatMatrix xMatrix, int block);

    /// <summary>
    ///     Cleanup and free used resources
    /// </summary>
    void CleanUp();
}
