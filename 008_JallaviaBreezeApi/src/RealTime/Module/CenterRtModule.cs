/*
 * Centers data by subtracting one column vector from every column of a block matrix; ApplyReverse
 * adds the vector back. A matrix holding the vector in every column is cached per block, so each
 * frame needs a single matrix subtraction.
 */
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class CenterRtModule : IRtModule, IRtModuleWithReverse
{
  private FloatMatrix[] _columnMatrix;

  public CenterRtModule(FloatMatrix columnVector)
  {
    ColumnVector = columnVector;
  }

  public CenterRtModule(RtModelParameters.RtModuleSetup setup, int blocks) : this(setup.GetVector("vector"), blocks)
  {
  }

  public CenterRtModule(IReadOnlyList<double> centerData, int blocks)
  {
    ColumnVector = new FloatMatrix(centerData.Count);
    for (int i = 0; i < centerData.Count; i++)
    {
      ColumnVector.Put(i, (float) centerData[i]);
    }

    // One cache slot per block, filled on that block's first Apply.
    _columnMatrix = new FloatMatrix[blocks];
  }

  public void Apply(FloatMatrix xMatrix, int block)
  {
    if (_columnMatrix[block] == null)
    {
      // The cache takes the shape of the first matrix seen for this block, so later matrices in
      // that block are expected to have the same rows and columns.
      _columnMatrix[block] = new FloatMatrix(xMatrix.Rows, xMatrix.Columns);
      _columnMatrix[block].AddiColumnVector(ColumnVector); // takes a lot of time
    }

    // The subtraction is done in place on xMatrix.
    xMatrix.Matrix.Subtract(_columnMatrix[block].Matrix, xMatrix.Matrix);
  }

  public void ApplyReverse(FloatMatrix floatMatrix)
  {
    floatMatrix.AddiColumnVector(ColumnVector);
  }

  public FloatMatrix ColumnVector { get; }

  public override string ToString()
  {
    return "Center";
  }

  public void CleanUp()
  {
    MatrixHelper.CleanUp(in _columnMatrix);
    _columnMatrix = null;
  }
}
