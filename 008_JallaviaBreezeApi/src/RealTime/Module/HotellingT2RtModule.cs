/*
 * Computes, for each score column, the sum of squared scores each divided by its r2x entry. It
 * writes 1 when that sum does not exceed the stored limit and 0 when it does. The reciprocals are
 * computed once at construction so that each frame only multiplies.
 */
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class HotellingT2RtModule : IRtModule, IRtModuleWithResult
{
  private readonly float _value;

  private float[] _r2XInv;

  public HotellingT2RtModule(RtModelParameters.RtModuleSetup setup)
  {
    _r2XInv = CreateInv(setup.GetMatrix("r2x"));
    _value = (float)setup.GetScalar("hotellingt2", 0);
  }

  public HotellingT2RtModule(FloatMatrix r2X, float value)
  {
    _r2XInv = CreateInv(r2X);
    _value = value;
  }

  private static float[] CreateInv(FloatMatrix r2X)
  {
    float[] inv = new float[r2X.Columns];
    for (int i = 0; i < inv.Length; i++)
    {
      // The entry for row r divides that row's squared score; there must be at least as many
      // entries as xMatrix has rows.
      inv[i] = 1.0f / r2X[i];
    }

    return inv;
  }

  public unsafe void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
  {
    fixed (float* pXata = xMatrix.Data, pR2XInv = _r2XInv, pY = yMatrix.Data)
    {
      float* pX = pXata;
      float* pYta = pY;
      for (int c = 0; c < xMatrix.Columns; c++)
      {
        float sum = 0;
        // Reads Data one column at a time with each column's rows next to each other, and weights
        // each squared score by its reciprocal.
        for (int r = 0; r < xMatrix.Rows; r++)
        {
          float d = *pX;
          sum += d * d * pR2XInv[r];
          pX++;
        }

        *pYta = sum > _value ? 0 : 1;
        pYta++;
      }
    }
  }

  public void Apply(FloatMatrix xMatrix, int block)
  {
  }

  public override string ToString()
  {
    return "Hotelling";
  }

  public void CleanUp()
  {
    _r2XInv = null;
  }
}
