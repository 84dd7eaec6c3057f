// Stand-in for Accord.Statistics.Distributions.Multivariate.MultivariateNormalDistribution (Accord.NET is
// not served on NuGet): a normal distribution with full covariance, evaluated through its Cholesky factor.
using System;

namespace Accord.Statistics.Distributions.Multivariate;

public class MultivariateNormalDistribution
{
    private readonly double[] _mean;
    private readonly double[,] _chol; // lower triangular L with L L^T = covariance
    private readonly double _logNormalizer;

    public MultivariateNormalDistribution(double[] mean, double[,] covariance)
    {
        _mean = mean;
        var d = mean.Length;
        _chol = Cholesky(covariance, d);
        var logDet = 0.0;
        for (var i = 0; i < d; i++) logDet += 2 * System.Math.Log(_chol[i, i]);
        _logNormalizer = -0.5 * (d * System.Math.Log(2 * System.Math.PI) + logDet);
    }

    public double[] Mean => _mean;

    /// <summary>Log of the density at x.</summary>
    public double LogProbabilityDensityFunction(double[] x)
    {
        var d = _mean.Length;
        // Solve L z = (x - mean); the squared norm of z is the Mahalanobis distance.
        Span<double> z = d <= 256 ? stackalloc double[d] : new double[d];
        var mahalanobis = 0.0;
        for (var i = 0; i < d; i++)
        {
            var s = x[i] - _mean[i];
            for (var j = 0; j < i; j++) s -= _chol[i, j] * z[j];
            z[i] = s / _chol[i, i];
            mahalanobis += z[i] * z[i];
        }
        return _logNormalizer - 0.5 * mahalanobis;
    }

    private static double[,] Cholesky(double[,] a, int d)
    {
        var l = new double[d, d];
        for (var i = 0; i < d; i++)
        {
            for (var j = 0; j <= i; j++)
            {
                var s = a[i, j];
                for (var k = 0; k < j; k++) s -= l[i, k] * l[j, k];
                if (i == j)
                {
                    if (s <= 0) throw new NonPositiveDefiniteMatrixException();
                    l[i, i] = System.Math.Sqrt(s);
                }
                else l[i, j] = s / l[j, j];
            }
        }
        return l;
    }
}

public class NonPositiveDefiniteMatrixException : Exception
{
    public NonPositiveDefiniteMatrixException() : base("Covariance matrix is not positive definite.") { }
}
