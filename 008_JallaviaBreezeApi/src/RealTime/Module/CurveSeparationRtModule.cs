/*
 * Assigns a category to each column by taking the logs of its first two rows as a point, looking
 * up the area that contains that point, and mapping that area to a category number. Each block has
 * its own area lookup and category map, and the result goes to the first row of yMatrix.
 */
using System;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using static Jallavia.Breeze.Api.RealTime.Holder.SegmentationList;
using Jallavia.Breeze.Api.Util.Arc;
using Jallavia.Breeze.Api.Util.Matrix;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class CurveSeparationRtModule : IRtModule, IRtModuleWithResult
{
  /// <summary>
  /// One lookup per block, all built from the same model.
  /// </summary>
  private readonly CurveAreas[] areasPerBlock;
  private readonly CurveFactor[] areaDictionary;

  public CurveSeparationRtModule(CategoryFactor factor, RtModelParameters modelParameter, int blocks)
  {
    areasPerBlock = new CurveAreas[blocks];
    areaDictionary = new CurveFactor[blocks];
    for (int i = 0; i < areasPerBlock.Length; i++)
    {
      areasPerBlock[i] = new CurveAreas(modelParameter.Model);
      areaDictionary[i] = new CurveFactor(factor);
    }
  }

  public void Apply(FloatMatrix xMatrix, int block)
  {
  }
  /// <summary>
  /// When no segmentation is given, a new default SegmentationBlock decides which columns are
  /// processed.
  /// </summary>
  public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
  {
    Apply(xMatrix, yMatrix, thread, block, new SegmentationBlock());
  }

  public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block, SegmentationBlock segBlock)
  {
    Matrix<float> xam = xMatrix.Matrix;
    Matrix<float> yam = yMatrix.Matrix;
    CurveAreas curveAreas = areasPerBlock[block];
    CurveFactor curveFactor = areaDictionary[block];
    for (int c = 0; c < xam.ColumnCount; c++)
    {
      // Columns that are not selected get category 0.
      if (segBlock[c])
      {
        // Row 0 becomes the x coordinate and row 1 the y coordinate of the point.
        float x = MathF.Log(xam[0, c]);
        float y = MathF.Log(xam[1, c]);
        int area = curveAreas.GetArea(x, y);

        // An area that has no mapped category gives 0, the same result as an unselected column.
        if (curveFactor.TryGetValue(area, out int cat))
        {
          yam[0, c] = cat;
        }
        else
        {
          yam[0, c] = 0;
        }
      }
      else
      {
        yam[0, c] = 0;
      }
    }
  }

  public void CleanUp()
  {
  }
}
