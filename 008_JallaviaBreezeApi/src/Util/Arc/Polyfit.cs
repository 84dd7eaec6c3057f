/*
 * Least-squares polynomial fit: the constructor factors the Vandermonde matrix of the x values
 * once by thin QR, and each fit solves coefficients = R⁻¹·Qᵀ·y, returned in ascending powers.
 * Scratch vectors live in a per-thread PolyfitContext, so one fitter can serve several threads and
 * PerformInto allocates nothing after a thread's first call. The static Perform builds a new
 * fitter on every call.
 */
using System.Runtime.InteropServices;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Storage;


namespace Jallavia.Breeze.Api.Util.Arc;

public sealed class Polyfit
{
    private readonly Matrix<double> _rInv;
    private readonly Matrix<double> _qT;
    private readonly int _xLength;
    private readonly int _degreePlus1;
    private readonly ThreadLocal<PolyfitContext> _tlsCtx;

    public Polyfit(ReadOnlySpan<double> x, int degree)
    {
        _xLength = x.Length;
        _degreePlus1 = degree + 1;

        // Row i holds the powers of x[i] from 0 up to degree; for x = 2 and degree 2 the row is
        // [1, 2, 4].
        var vandermonde = new DenseMatrix(_xLength, _degreePlus1);
        for (var i = 0; i < _xLength; i++)
        {
            double v = 1.0;
            for (var j = 0; j < _degreePlus1; j++)
            {
                vandermonde[i, j] = v;
                v *= x[i];
            }
        }

        var qr = vandermonde.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin);
        // R is invertible only when the columns are independent, which needs at least degree + 1
        // distinct x values.
        _rInv = qr.R.Inverse();
        _qT = qr.Q.Transpose();

        _tlsCtx = new ThreadLocal<PolyfitContext>(() => new PolyfitContext(_xLength, _degreePlus1));
    }

    public void PerformInto(ReadOnlySpan<double> y, Span<double> coeffs)
    {
        var ctx = _tlsCtx.Value;

        var yData = ((DenseVectorStorage<double>)ctx.yVector.Storage).Data;
        // y is written straight into the vector's backing array, so it must have as many values as
        // the x used to build the fitter.
        y.CopyTo(yData);

        _qT.Multiply(ctx.yVector, ctx.rhs);
        _rInv.Multiply(ctx.rhs, ctx.p);

        var pData = ((DenseVectorStorage<double>)ctx.p.Storage).Data;
        // coeffs must hold at least degree + 1 values; only that many are written.
        MemoryMarshal.CreateSpan(ref pData[0], _degreePlus1).CopyTo(coeffs);
    }

    public double[] Perform(double[] y)
    {
        var result = new double[_degreePlus1];
        PerformInto(y, result);
        return result;
    }

    public static double[] Perform(double[] x, double[] y, int degree)
    {
        var fitter = new Polyfit(x, degree);
        return fitter.Perform(y);
    }
}

internal sealed class PolyfitContext
{
    public readonly Vector<double> yVector;
    public readonly Vector<double> rhs;
    public readonly Vector<double> p;
    public PolyfitContext(int xLength, int degreePlus1)
    {
        yVector = Vector<double>.Build.Dense(xLength);
        rhs = Vector<double>.Build.Dense(degreePlus1);
        p = Vector<double>.Build.Dense(degreePlus1);
    }
}
