/*
 * Predicts y for a block as a coefficient matrix times the block's x matrix, the matrix coming
 * from a setup or from InitModel.
 */
#nullable enable

using Jallavia.Breeze.Api.Util.Matrix;
using Microsoft.Win32.SafeHandles;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class PlsRtModule : IRtModuleWithResult
{
	private FloatMatrix? _bPrim;

	public PlsRtModule()
	{
	}

	public PlsRtModule(RtModelParameters.RtModuleSetup moduleSetup)
	{
		_bPrim = moduleSetup.GetMatrix("Bprim");
	}

	public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
	{
		_bPrim!.Mmuli(xMatrix, yMatrix);
	}

	public void InitModel(FloatMatrix p, FloatMatrix w, FloatMatrix c)
	{
		// Bprim is the transpose of W (PᵀW)⁺ Cᵀ, with a pseudo-inverse in place of an inverse.
		_bPrim = w.Mmul(p.Transpose().Mmul(w).Pinv().Mmul(c.Transpose())).Transpose();
	}

	public override string ToString()
	{
		return "Pls";
	}

	public void CleanUp()
	{
		_bPrim?.CleanUp();
		_bPrim = null;
	}
}
