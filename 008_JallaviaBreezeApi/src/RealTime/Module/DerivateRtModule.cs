/*
 * Replaces each column of a block with a derivative along the rows. Type 1 uses forward
 * differences, and type 2 uses central differences through a per-block copy buffer. In both types,
 * the edge rows repeat their neighbours.
 */
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class DerivateRtModule : IRtModule
{
  private readonly IType _type;

  public DerivateRtModule(int typeInt, int blocks)
  {
    // Only type 2 selects the central difference; any other value gives the forward difference.
    if (typeInt == 2)
    {
      _type = new Type2(blocks);
    }
    else
    {
      _type = new Type1();
    }
  }

  public DerivateRtModule(RtModelParameters.RtModuleSetup setup, int blocks) : this((int)setup.GetScalar("type", 0), blocks)
  {
  }

  public void Apply(FloatMatrix xMatrix, int block)
  {
    _type.Apply(xMatrix, block);
  }

  public override string ToString()
  {
    return "Derivate";
  }

  public void CleanUp()
  {
  }

  internal interface IType
  {
    void Apply(FloatMatrix floatMatrix, int block);
  }

  private sealed class Type1 : IType
  {
    public void Apply(FloatMatrix floatMatrix, int block)
    {
      int rows = floatMatrix.Rows;

      var am = floatMatrix.Matrix;
      for (int c = 0; c < floatMatrix.Columns; c++)
      {
        for (int r = 0; r < rows - 1; r++)
        {
          // Works in place because row r+1 has not been overwritten yet. The column [1, 4, 9]
          // becomes [3, 5, 5].
          am[r, c] = am[r + 1, c] - am[r, c];
        }

        // Needs at least two rows; the last row repeats the last difference.
        am[rows - 1, c] = am[rows - 2, c];
      }
    }
  }

  private sealed class Type2 : IType
  {
    private readonly float[][] _cacheVector;

    public Type2(int blocks)
    {
      _cacheVector = new float[blocks][];
    }

    public void Apply(FloatMatrix floatMatrix, int block)
    {
      // A copy is needed because each central difference reads the original neighbours on both
      // sides, which writing in place would destroy.
      _cacheVector[block] ??= new float[floatMatrix.Rows];
      float[] v = _cacheVector[block];

      int rows = floatMatrix.Rows;
      var am = floatMatrix.Matrix;
      for (int c = 0; c < floatMatrix.Columns; c++)
      {
        for (int r = 0; r < rows; r++)
        {
          v[r] = am[r, c];
        }

        for (int r = 1; r < rows - 1; r++)
        {
          // The column [1, 4, 9, 16] gives 4 and 6 for the middle rows, and the final result is
          // [4, 4, 6, 6].
          am[r, c] = (v[r + 1] - v[r - 1]) / 2.0f;
        }

        am[0, c] = am[1, c];
        am[rows - 1, c] = am[rows - 2, c];
      }
    }
  }
}
