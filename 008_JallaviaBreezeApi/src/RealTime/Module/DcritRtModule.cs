/*
 * Turns a per-column distance into a pass flag: 1 when it does not exceed the dcrit limit and 0
 * otherwise.
 */
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class DcritRtModule : IRtModule, IRtModuleWithResult
{
  private readonly float _dcrit;

  public DcritRtModule(RtModelParameters.RtModuleSetup setup)
  {
    _dcrit = setup.GetScalarFloat("dcrit", 0.0f);
  }

  public DcritRtModule(float dcrit)
  {
    _dcrit = dcrit;
  }

  public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
  {
    for (int i = 0; i < xMatrix.Columns; i++)
    {
      // A NaN distance fails the > test and so gets 1. With dcrit 2, a distance of 2.5 gives 0.
      yMatrix.Data[i] = xMatrix.Data[i] > _dcrit ? 0 : 1;
    }
  }

  public void Append(FloatMatrix xMatrix, FloatMatrix matrix, int block)
  {
    for (int i = 0; i < xMatrix.Columns; i++)
    {
      // Combines with the existing flag, so a column stays 1 only if it was already nonzero and
      // passes this limit too.
      matrix.Data[i] = matrix.Data[i] != 0.0f && !(xMatrix.Data[i] > _dcrit) ? 1 : 0;
    }
  }

  public void Apply(FloatMatrix xMatrix, int block)
  {
  }

  public override string ToString()
  {
    return "Dcrit";
  }

  public void CleanUp()
  {
  }
}
