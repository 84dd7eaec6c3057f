/*
 * Keeps a minimum value, read from the setup key "min" with a default of 0, but its Apply leaves
 * both matrices unchanged.
 */
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class CapRtModule : IRtModuleWithResult
{
  public CapRtModule(float min)
  {
    Min = min;
  }

  public float Min { get; }

  public CapRtModule(RtModelParameters.RtModuleSetup setup) : this(setup.GetScalarFloat("min", 0.0f))
  {
  }

  public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
  {
  }

  public override string ToString()
  {
    return "Cap";
  }

  public void CleanUp()
  {
  }
}
