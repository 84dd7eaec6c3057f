using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.RealTime.Module;
/// <summary>
/// Accumulates frames per block and reduces them to one mean value per row across all frames and
/// columns.
/// </summary>
public class AverageRtModule : IRtModule
{
  /// <summary>
  /// Used to hold a reference to the averageRtmodule in case of a memento connection would like to get access to <see cref="AverageRtModule"/>
  /// This cannot be checked with a type check, because the module could be wrapped in a <see cref="ActiveRtModuleWrapper{T}"/>
  /// </summary>
  public interface IAverageRtModuleHolder
  {
    /// <summary>
    /// Set the <see cref="AverageRtModule"/>
    /// </summary>
    void SetAverageRtModule(AverageRtModule averageRtModule);
  }

  private readonly FloatMatrix[] _sumMatrix;
  private int _count;

  public AverageRtModule(int blocks)
  {
    _sumMatrix = new FloatMatrix[blocks];
  }

  public void Apply(FloatMatrix xMatrix, int block)
  {
    // The first frame of a block is copied, so later additions never alias the caller's matrix.
    if (_sumMatrix[block] == null)
    {
      _sumMatrix[block] = new FloatMatrix(xMatrix.Rows, xMatrix.Columns);
      _sumMatrix[block].CopyFrom(xMatrix);
    }
    else
    {
      _sumMatrix[block].Addi(xMatrix);
    }

    // Frames are counted only on block 0, so every frame is assumed to pass through block 0.
    if (block == 0)
    {
      _count += 1;
    }
  }

  /// <summary>
  /// Returns null when nothing has been accumulated. Each row's mean covers every column of every
  /// block that has data.
  /// </summary>
  public float[] CalculateAverage()
  {
    if (_sumMatrix[0] == null)
    {
      return null;
    }

    // Always use double in the average, to avoid round-off errors for long series
    double[] sums = new double[_sumMatrix[0].Rows];
    int columns = 0;
    // A zero count gives infinity here, but that case only arises with an empty block 0, which
    // returns earlier.
    double oneDivCount = 1.0 / _count;

    for (int i = 0; i < _sumMatrix.Length; i++)
    {
      if (_sumMatrix[i] == null)
      {
        continue;
      }
      Matrix<float> matrix = _sumMatrix[i].Matrix;
      for (int c = 0; c < matrix.ColumnCount; c++)
      {
        for (int r = 0; r < matrix.RowCount; r++)
        {
          sums[r] += matrix[r, c] * oneDivCount;
        }
      }
      columns += matrix.ColumnCount;
    }

    var result = new float[_sumMatrix[0].Rows];
    if (columns > 0)
    {
      double oneDivColumns = 1.0 / columns;
      for (int i = 0; i < sums.Length; i++)
      {
        result[i] = (float)(sums[i] * oneDivColumns);
      }
    }

    return result;
  }

  public void Clear()
  {
    for (int i = 0; i < _sumMatrix.Length; i++)
    {
      _sumMatrix[i]?.CleanUp();
      _sumMatrix[i] = null;
    }

    _count = 0;
  }

  public override string ToString()
  {
    return "Average";
  }

  public void CleanUp()
  {
    Clear();
  }
}
