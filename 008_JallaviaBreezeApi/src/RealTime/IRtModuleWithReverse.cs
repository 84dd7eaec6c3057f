/*
 * Implemented by realtime modules that can undo their transformation on a matrix in place.
 */
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime;

public interface IRtModuleWithReverse
{
    void ApplyReverse(FloatMatrix floatMatrix);
}
