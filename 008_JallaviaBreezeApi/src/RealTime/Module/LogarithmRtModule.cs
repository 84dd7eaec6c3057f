/*
 * Takes the logarithm of every value in a block's matrix, writing back into the same matrix;
 * CleanUp does nothing.
 */
#nullable enable
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class LogarithmRtModule : IRtModule
{
	public LogarithmRtModule()
	{
	}

	public void Apply(FloatMatrix xMatrix, int block)
	{
		xMatrix.Matrix.PointwiseLog(xMatrix.Matrix);
	}

	public override string ToString() => "Logarithm";

	public void CleanUp()
	{
	}
}
