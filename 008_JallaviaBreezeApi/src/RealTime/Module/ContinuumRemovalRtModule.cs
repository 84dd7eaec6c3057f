using System;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.RealTime.Usgs;
using Jallavia.Breeze.Api.Util.Matrix;
using static Jallavia.Breeze.Api.RealTime.Usgs.ConvexHull;

namespace Jallavia.Breeze.Api.RealTime.Module;

/// <summary>
/// Divides each spectrum by the upper convex hull of the rows between the two offsets, so hull
/// points become 1.
/// </summary>
public class ContinuumRemovalRtModule : IRtModule
{
  private int _leftOffset;
  private int _rightOffset;

  public ContinuumRemovalRtModule(int leftOffset, int rightOffset)
  {
    _leftOffset = leftOffset;
    _rightOffset = rightOffset;
  }

  public ContinuumRemovalRtModule(RtModelParameters.RtModuleSetup setup) : this(setup.GetScalarInt("leftoffset", 0), setup.GetScalarInt("rightoffset", 0))
  {
  }

  public void Apply(FloatMatrix xMatrix, int block)
  {
    if (xMatrix == null || xMatrix.Columns == 0)
    {
      return;
    }

    // Rows before the left offset and from endWL onward are left untouched.
    int endWL = xMatrix.Rows - _rightOffset;

    // Check that we segment [begin ... mid ... max]
    if (((endWL) - _leftOffset) < 2)
    {
      return;
    }

    for (int c = 0; c < xMatrix.Columns; c++)
    {
      // Setup the row(WL) list for the computation of the convexhull
      var row = new List<Point>(endWL - _leftOffset);
      for (int r = _leftOffset; r < endWL; r++)
      {
        row.Add(new Point(r, xMatrix[r, c]));
      }

      // Compute the convexhull
      List<Point> hull = ConvexHull.Compute(row);
      if (hull == null || hull.Count < 2)
      {
        continue;
      }

      // Loop through all points in the resulting hull for each segment
      for (int h = 1; h < hull.Count; h++)
      {
        Point p0 = hull[h - 1];
        Point p1 = hull[h];

        int rx0 = p0.X, rx1 = p1.X;
        if (rx1 == rx0)
        {
          continue;
        }

        float ry0 = p0.Y;
        float a = (p1.Y - ry0) / (rx1 - rx0); // slope
        float b = ry0 - a * rx0; // offset

        // Compute the ratio hyper point for every original wavelength value
        for (int cwl = rx0; cwl < rx1; cwl++)
        {
          float ry = a * cwl + b;

          // A zero continuum would divide by zero, so the ratio is forced to 1.
          if (ry == 0)
          {
            xMatrix[cwl, c] = 1;
          }
          else
          {
            xMatrix[cwl, c] = xMatrix[cwl, c] / ry;
          }
        }
      }

      // Covers if the last value is extrapolated
      xMatrix[endWL - 1, c] = 1;
    }
  }

  public void CleanUp()
  {
  }

  public override string ToString()
  {
    return "ContinuumRemoval";
  }
}
