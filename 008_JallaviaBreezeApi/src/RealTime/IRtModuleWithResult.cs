using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime;

/**
 * This interface describes a realtime module that can change the size of the result frame. It can
 * reduce the size E.g. by extracting a given spectral range. This interface should be implemented
 * by realtime methods that are not executed on the complete frame but in smaller blocks since two
 * frames - one holding the unmodified pixel data and the other one holding the result might need to
 * be used.
 */
public interface IRtModuleWithResult
{
    /// <param name="xMatrix"> - the input matrix (unmodified pixels) </param>
    /// <param name="yMatrix"> - the output matrix, holding the result </param>
    /// <param name="thread">  current thread calling this instance </param>
    /// <param name="block">   current block being operated on </param>
    void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block);

    /// <summary>
    ///     Cleanup the resources used by the method realtimeIndex
    /// </summary>
    void CleanUp();
}
