/*
 * Computes a DModX-style residual distance for each column. Each model component is removed in
 * turn: the column is projected onto the component's weight vector, and the loading times that
 * score is subtracted. The remaining residual's root mean square is then scaled by 1 over the last
 * S0 value. InitModel splits P and W into per-component vectors. Buffers for the scores and
 * products are allocated on a block's first call and reused afterwards. xMatrix is overwritten
 * with its residual.
 */
using System;
using System.Buffers;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class DmodxRtModule : IRtModuleWithResult
{
  private FloatMatrix[] _pPrim;
  private FloatMatrix[] _wOrP;
  private float _oneDivs0XModel;
  private float _oneDivkMinusA;
  private FloatMatrix[] _tPred;
  private FloatMatrix[] _pPrimResult;

  public DmodxRtModule(int blocks)
  {
    _tPred = new FloatMatrix[blocks];
    _pPrimResult = new FloatMatrix[blocks];
  }

  public DmodxRtModule(RtModelParameters.RtModuleSetup setup, int blocks) : this(blocks)
  {
    FloatMatrix loadingsMatrix = setup.GetMatrix("P"); // always required
    // Without W the loadings P serve as weights, as in PCA.
    FloatMatrix wOrP = setup.HasParameter("W") ? setup.GetMatrix("W") : loadingsMatrix; // 'W' if available else 'P' (PCA)
    FloatMatrix s0X = setup.GetMatrix("S0");
    InitModel(loadingsMatrix, wOrP, s0X);
  }

  public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
  {
    ApplyIndex(xMatrix, yMatrix, block, 0);
  }

  /// <summary>
  /// Needed in limit check
  /// </summary>
  public void ApplyIndex(FloatMatrix xMatrix, FloatMatrix matrix, int block, int index)
  {
    for (int i = 0; i < _pPrim.Length; i++)
    {
      // Buffers are allocated on the block's first call and then filled in place; later matrices
      // in that block are expected to keep the same shape.
      if (_tPred[block] == null)
      {
        // The weight row vector times the K×N matrix gives a 1×N score row.
        _tPred[block] = _wOrP[i].Mmul(xMatrix);
        _pPrimResult[block] = _pPrim[i].Mmul(_tPred[block]);
      }
      else
      {
        _wOrP[i].Mmuli(xMatrix, _tPred[block]);
        _pPrim[i].Mmuli(_tPred[block], _pPrimResult[block]);
      }

      xMatrix.Subi(_pPrimResult[block]);
    }

    int columns = xMatrix.Columns;
    int rows = xMatrix.Rows;
    int dataIndex = 0;
    // Reads Data one column at a time with each column's rows next to each other, which is why
    // dataIndex simply counts up.
    for (int c = 0; c < columns; c++)
    {
      float sum = 0;
      for (int r = 0; r < rows; r++)
      {
        float d = xMatrix.Data[dataIndex];
        sum += d * d;
        dataIndex++;
      }

      // The result is sqrt(SS/(K−A)) / S0[A−1], written to row index, so other callers can fill
      // separate rows of one result matrix.
      matrix.Put(index, c, MathF.Sqrt(sum * _oneDivkMinusA) * _oneDivs0XModel);
    }
  }

  public void InitModel(FloatMatrix p, FloatMatrix wOrP, FloatMatrix s0X)
  {
    int a = p.Columns - 1;
    // K is the number of variables (rows of P) and A the number of components (columns). With P of
    // size 100×3 this is 1/97, and S0 is read at index 2.
    _oneDivkMinusA = 1.0f / (p.Rows - p.Columns);
    _oneDivs0XModel = 1.0f / s0X.Get(a);

    _pPrim = new FloatMatrix[p.Columns];
    _wOrP = new FloatMatrix[p.Columns];
    for (int i = 0; i < p.Columns; i++)
    {
      _pPrim[i] = p.GetColumn(i);
      // Each weight column is transposed into a row vector so that it multiplies xMatrix from the
      // left.
      _wOrP[i] = wOrP.GetColumn(i).Transpose();
    }
  }

  public override string ToString()
  {
    return "DmodX";
  }

  public void CleanUp()
  {
    MatrixHelper.CleanUp(in _wOrP);
    _wOrP = null;

    MatrixHelper.CleanUp(in _pPrim);
    _pPrim = null;

    MatrixHelper.CleanUp(in _tPred);
    _tPred = null;

    MatrixHelper.CleanUp(in _pPrimResult);
    _pPrimResult = null;
  }
}
