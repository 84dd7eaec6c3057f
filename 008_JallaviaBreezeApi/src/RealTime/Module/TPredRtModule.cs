/*
 * Multiplies a block's x matrix by the transpose of the loadings matrix P and writes the product
 * into y. P comes from a setup or from InitModel.
 */
#nullable enable

using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Matrix;
using Microsoft.Win32.SafeHandles;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class TPredRtModule : IRtModuleWithResult
{
	private FloatMatrix? _pprim;

	public TPredRtModule()
	{
	}

	public TPredRtModule(RtModelParameters.RtModuleSetup setup)
	{
		InitModel(setup.GetMatrix("P"));
	}

	public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
	{
		_pprim!.Mmuli(xMatrix, yMatrix);
	}

	public override string ToString()
	{
		return "Tpred";
	}

	public void InitModel(FloatMatrix pMatrix)
	{
		// Storing the transpose spares Apply a transpose per block.
		_pprim = pMatrix.Transpose();
	}

	public void CleanUp()
	{
		_pprim!.CleanUp();
	}
}
