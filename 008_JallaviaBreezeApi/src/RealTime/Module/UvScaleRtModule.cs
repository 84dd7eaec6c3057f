/*
 * Scales each row of a block by the matching entry of a column vector, and undoes it with stored
 * reciprocals. The vector comes from a setup, a double array or Init; the parameterless
 * constructor leaves it unset until Init.
 */
#nullable enable

using Jallavia.Breeze.Api.Util.Matrix;
using Microsoft.Win32.SafeHandles;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class UvScaleRtModule : IRtModule, IRtModuleWithReverse
{
	private FloatMatrix? _columnVector;
	private FloatMatrix _oneDivColumnVector;

	public UvScaleRtModule()
	{
	}

	public UvScaleRtModule(RtModelParameters.RtModuleSetup setup) : this(setup.GetVector("vector"))
	{
	}

	public UvScaleRtModule(double[] uvScaleData)
	{
		_columnVector = new FloatMatrix(uvScaleData.Length);
		for (int i = 0; i < uvScaleData.Length; i++)
		{
			_columnVector.Put(i, (float)uvScaleData[i]);
		}
		CreateReverseColumnVector(_columnVector);
	}

	public void Apply(FloatMatrix xMatrix, int block)
	{
		xMatrix.MuliColumnVector(_columnVector!);
	}

	public void ApplyReverse(FloatMatrix floatMatrix)
	{
		floatMatrix.MuliColumnVector(_oneDivColumnVector);
	}

	public void Init(FloatMatrix columnVector)
	{
		// The given matrix is kept, not copied, so CleanUp releases it too.
		_columnVector = columnVector;
		CreateReverseColumnVector(columnVector);
	}

	private void CreateReverseColumnVector(FloatMatrix columnVector)
	{
		// Reciprocals are 1 divided by each entry: [2, 4] gives [0.5, 0.25].
		_oneDivColumnVector = new FloatMatrix(columnVector.Rows, columnVector.Columns);
		_oneDivColumnVector.Fill(1f);
		_oneDivColumnVector.Divi(columnVector);
	}

	public override string ToString()
	{
		return "UVscale";
	}

	public void CleanUp()
	{
		_columnVector!.CleanUp();
		_oneDivColumnVector.CleanUp();
	}
}
