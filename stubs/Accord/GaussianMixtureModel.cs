// Stand-in for Accord.MachineLearning.GaussianMixtureModel (Accord.NET is not served on NuGet): fits a
// mixture of normal components with expectation-maximisation, started from k-means++ / Lloyd clusters.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Accord.Math.Random;
using Accord.Statistics.Distributions.Fitting;
using Accord.Statistics.Distributions.Multivariate;

namespace Accord.MachineLearning;

public class GaussianMixtureModel
{
    private readonly int _k;

    public GaussianMixtureModel(int components)
    {
        if (components < 1) throw new ArgumentOutOfRangeException(nameof(components));
        _k = components;
    }

    public ParallelOptions ParallelOptions { get; set; } = new();
    public CancellationToken Token { get; set; }
    public NormalOptions Options { get; set; } = new();
    /// <summary>Accord's switch for keeping the training points' labels, which this stand-in does not keep.</summary>
    public bool ComputeLabels { get; set; }
    /// <summary>Number of restarts from different initial clusters; the most likely fit is kept.</summary>
    public int Initializations { get; set; } = 1;
    /// <summary>EM iterations; 0 runs until the log-likelihood changes by less than <see cref="Tolerance"/>.</summary>
    public int MaxIterations { get; set; }
    /// <summary>
    /// Accord exposes Tolerance as a settable property; in this stub it is a fixed relative
    /// threshold on the log-likelihood that callers cannot change.
    /// </summary>
    private const double Tolerance = 1e-3;
    /// <summary>Responsibilities are computed in log space (always done here, it only avoids underflow).</summary>
    public bool UseLogarithm { get; set; } = true;
    /// <summary>Compute the log-likelihood of the final fit, by which a restart is kept.</summary>
    public bool ComputeLogLikelihood { get; set; } = true;

    public GaussianClusterCollection Learn(double[][] x)
    {
        if (x.Length < _k) throw new ArgumentException($"{x.Length} points cannot form {_k} clusters.");
        GaussianClusterCollection best = null;
        var bestLl = double.NegativeInfinity;
        var restarts = System.Math.Max(1, Initializations);
        for (var r = 0; r < restarts; r++)
        {
            var fit = Fit(x, Generator.Create(), out var ll, restarts > 1 || ComputeLogLikelihood);
            if (best == null || ll > bestLl)
            {
                best = fit;
                bestLl = ll;
            }
        }

        return best;
    }

    private GaussianClusterCollection Fit(double[][] x, System.Random random, out double logLikelihood, bool needLl)
    {
        int n = x.Length, d = x[0].Length;
        var labels = KMeansClustering.Lloyd(x, _k, random, ParallelOptions, Token, out _);

        // Responsibilities start as the hard k-means assignment.
        var resp = new double[n][];
        for (var i = 0; i < n; i++)
        {
            resp[i] = new double[_k];
            resp[i][labels[i]] = 1;
        }

        var mixture = MaximisationStep(x, resp, d, null);
        var previous = double.NegativeInfinity;
        logLikelihood = double.NaN;
        for (var it = 0; MaxIterations == 0 ? it < 1000 : it < MaxIterations; it++)
        {
            Token.ThrowIfCancellationRequested();
            var ll = ExpectationStep(x, mixture, resp);
            mixture = MaximisationStep(x, resp, d, mixture);
            if (MaxIterations == 0 && System.Math.Abs(ll - previous) <= Tolerance * System.Math.Abs(ll)) break;
            previous = ll;
        }

        if (needLl) logLikelihood = ExpectationStep(x, mixture, resp);
        return mixture;
    }

    /// <summary>Fills the responsibilities of the components for every point; returns the log-likelihood.</summary>
    private double ExpectationStep(double[][] x, GaussianClusterCollection mixture, double[][] resp)
    {
        var partial = new double[x.Length];
        Parallel.For(0, x.Length, ParallelOptions, i =>
        {
            var r = resp[i];
            var max = double.NegativeInfinity;
            for (var c = 0; c < _k; c++)
            {
                r[c] = mixture.LogWeightedDensity(c, x[i]);
                if (r[c] > max) max = r[c];
            }
            var sum = 0.0;
            for (var c = 0; c < _k; c++) sum += r[c] = System.Math.Exp(r[c] - max);
            for (var c = 0; c < _k; c++) r[c] /= sum;
            partial[i] = max + System.Math.Log(sum);
        });
        return partial.Sum();
    }

    private GaussianClusterCollection MaximisationStep(double[][] x, double[][] resp, int d, GaussianClusterCollection previous)
    {
        int n = x.Length;
        var weights = new double[_k];
        var means = new double[_k][];
        var covariances = new double[_k][,];
        var empty = new bool[_k];
        for (var c = 0; c < _k; c++)
        {
            var nk = 0.0;
            var mean = new double[d];
            for (var i = 0; i < n; i++)
            {
                var w = resp[i][c];
                if (w == 0) continue;
                nk += w;
                for (var j = 0; j < d; j++) mean[j] += w * x[i][j];
            }

            if (nk < 1e-10)
            {
                // An empty component keeps its former place (or sits on the first point with unit spread).
                empty[c] = true;
                weights[c] = 1e-10;
                means[c] = previous?.Means[c] ?? (double[])x[0].Clone();
                covariances[c] = previous?.Covariances[c] ?? Identity(d);
                continue;
            }

            for (var j = 0; j < d; j++) mean[j] /= nk;
            var cov = new double[d, d];
            for (var i = 0; i < n; i++)
            {
                var w = resp[i][c];
                if (w == 0) continue;
                for (var a = 0; a < d; a++)
                {
                    var da = w * (x[i][a] - mean[a]);
                    for (var b = 0; b <= a; b++) cov[a, b] += da * (x[i][b] - mean[b]);
                }
            }
            weights[c] = nk / n;
            means[c] = mean;
            covariances[c] = cov; // still a scatter sum, normalised below
        }

        if (Options.Shared)
        {
            var pooled = new double[d, d];
            for (var c = 0; c < _k; c++)
                if (!empty[c])
                    for (var a = 0; a < d; a++)
                        for (var b = 0; b <= a; b++) pooled[a, b] += covariances[c][a, b];
            Finish(pooled, n, d);
            for (var c = 0; c < _k; c++)
                if (!empty[c]) covariances[c] = pooled;
        }
        else
        {
            for (var c = 0; c < _k; c++)
                if (!empty[c])
                    Finish(covariances[c], weights[c] * n, d);
        }

        return new GaussianClusterCollection(weights, means, covariances);
    }

    private static double[,] Identity(int d)
    {
        var m = new double[d, d];
        for (var a = 0; a < d; a++) m[a, a] = 1;
        return m;
    }

    private void Finish(double[,] scatter, double count, int d)
    {
        for (var a = 0; a < d; a++)
        {
            for (var b = 0; b <= a; b++) scatter[b, a] = scatter[a, b] /= count;
            scatter[a, a] += NormalOptions.Regularization;
        }
    }
}

/// <summary>The fitted mixture: one weighted normal component per cluster.</summary>
public class GaussianClusterCollection
{
    private readonly double[] _logWeights;
    private readonly MultivariateNormalDistribution[] _components;

    internal GaussianClusterCollection(double[] weights, double[][] means, double[][,] covariances)
    {
        Means = means;
        Covariances = covariances;
        _logWeights = weights.Select(w => System.Math.Log(w)).ToArray();
        _components = means.Select((m, c) => new MultivariateNormalDistribution(m, covariances[c])).ToArray();
    }

    internal double[][] Means { get; }
    internal double[][,] Covariances { get; }
    internal double LogWeightedDensity(int component, double[] x) =>
        _logWeights[component] + _components[component].LogProbabilityDensityFunction(x);

    /// <summary>Writes the zero-based index of the most probable component of each point into result.</summary>
    public int[] Decide(double[][] input, int[] result)
    {
        Parallel.For(0, input.Length, i =>
        {
            var best = 0;
            var bestValue = double.NegativeInfinity;
            for (var c = 0; c < _components.Length; c++)
            {
                var v = LogWeightedDensity(c, input[i]);
                if (v > bestValue)
                {
                    bestValue = v;
                    best = c;
                }
            }
            result[i] = best;
        });
        return result;
    }
}
