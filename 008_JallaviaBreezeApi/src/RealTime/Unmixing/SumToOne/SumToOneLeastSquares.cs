using MathNet.Numerics.LinearAlgebra;
using static Jallavia.Breeze.Api.RealTime.Holder.SegmentationList;

namespace Jallavia.Breeze.Api.RealTime.Unmixing.SumToOne;

using static ConstrainedSpectralUnmixer;

/// <summary>
/// Least squares per pixel under the constraint that the abundances add up to one:
/// a = a_ls - (Z^T Z)^-1 1 (1^T a_ls - 1) / (1^T (Z^T Z)^-1 1), with a_ls = (Z^T Z)^-1 Z^T s.
/// </summary>
public class SumToOneLeastSquares : IConstrainedSpectralUnmixerMethod
{
    private readonly object _lock = new();
    private Matrix<float> _z;
    private Matrix<float> _leastSquares;
    private Vector<float> _correction;
    private float _denominator;

    public void Initialize(Matrix<float> z)
    {
        var zCrossInv = z.TransposeThisAndMultiply(z).PseudoInverse();
        _leastSquares = zCrossInv.TransposeAndMultiply(z);
        _correction = zCrossInv * Vector<float>.Build.Dense(z.ColumnCount, 1f);
        _denominator = _correction.Sum();
        _z = z;
    }

    /// <summary>Pixels outside the segmentation block get zero abundances.</summary>
    public NonNegativeLeastSquares.AnalysisOutput UnMixFrame(Matrix<float> eTilde, TempClass tempClass, SegmentationBlock? segBlock)
    {
        lock (_lock)
        {
            if (!ReferenceEquals(_z, eTilde))
                Initialize(eTilde);
        }

        var a = tempClass.A;
        _leastSquares.Multiply(tempClass.STilde, a);
        for (var sampleNr = 0; sampleNr < a.ColumnCount; sampleNr++)
        {
            if (segBlock is not null && !segBlock[sampleNr])
            {
                a.ClearColumn(sampleNr);
                continue;
            }

            var excess = (a.Column(sampleNr).Sum() - 1) / _denominator;
            for (var endMember = 0; endMember < a.RowCount; endMember++)
                a[endMember, sampleNr] -= excess * _correction[endMember];
        }
        return new NonNegativeLeastSquares.AnalysisOutput(a, 0);
    }

    public void CleanUp()
    {
        _z = null;
        _leastSquares = null;
        _correction = null;
    }
}
