// Stand-in for Accord.MachineLearning.KMedoids (Accord.NET is not served on NuGet): partitioning around
// medoids, seeded with the PAM BUILD step and improved by PAM swaps, on Euclidean distances.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Accord.MachineLearning;

/// <summary>How the first medoids are chosen.</summary>
public enum Seeding
{
    /// <summary>PAM BUILD: the most central point, then greedily the point that lowers the total distance most.</summary>
    PamBuild
}

public class KMedoids
{
    private readonly int _k;

    public KMedoids(int k)
    {
        if (k < 1) throw new ArgumentOutOfRangeException(nameof(k));
        _k = k;
    }

    public ParallelOptions ParallelOptions { get; set; } = new();
    public CancellationToken Token { get; set; }
    /// <summary>Swapping stops once the best swap lowers the total distance by less than this fraction.</summary>
    public double Tolerance { get; set; } = 1e-3;
    /// <summary>Accord's switch for the total distance after learning, which this stand-in does not keep.</summary>
    public bool ComputeError { get; set; } = true;
    /// <summary>Swap iterations; 0 swaps until no swap helps.</summary>
    public int MaxIterations { get; set; }
    public Seeding Initialization { get; set; } = Seeding.PamBuild;

    private static double Distance(double[] a, double[] b) => System.Math.Sqrt(KMeansClustering.SquaredDistance(a, b));

    public KMedoidsClusterCollection Learn(double[][] x)
    {
        var n = x.Length;
        if (n < _k) throw new ArgumentException($"{n} points cannot form {_k} clusters.");
        var medoids = Build(x);

        // Distance of every point to its nearest and second nearest medoid, and the slot of the nearest.
        var nearest = new double[n];
        var second = new double[n];
        var slot = new int[n];
        var cost = Assign(x, medoids, nearest, second, slot);

        for (var it = 0; MaxIterations == 0 || it < MaxIterations; it++)
        {
            var isMedoid = new bool[n];
            foreach (var m in medoids) isMedoid[m] = true;
            var bestDelta = new double[n];
            var bestSlot = new int[n];
            Parallel.For(0, n, ParallelOptions, o =>
            {
                bestDelta[o] = double.MaxValue;
                if (isMedoid[o]) return;
                // Change of the total distance when medoid slot m is replaced by point o.
                var delta = new double[_k];
                for (var i = 0; i < n; i++)
                {
                    var dio = Distance(x[i], x[o]);
                    for (var m = 0; m < _k; m++)
                        delta[m] += slot[i] == m
                            ? System.Math.Min(second[i], dio) - nearest[i]
                            : System.Math.Min(nearest[i], dio) - nearest[i];
                }
                for (var m = 0; m < _k; m++)
                    if (delta[m] < bestDelta[o])
                    {
                        bestDelta[o] = delta[m];
                        bestSlot[o] = m;
                    }
            });
            Token.ThrowIfCancellationRequested();

            var best = -1;
            for (var o = 0; o < n; o++)
                if (bestDelta[o] < 0 && (best < 0 || bestDelta[o] < bestDelta[best])) best = o;
            if (best < 0 || -bestDelta[best] < Tolerance * cost) break;
            medoids[bestSlot[best]] = best;
            cost = Assign(x, medoids, nearest, second, slot);
        }

        var centers = new double[_k][];
        for (var m = 0; m < _k; m++) centers[m] = (double[])x[medoids[m]].Clone();
        return new KMedoidsClusterCollection(centers);
    }

    private int[] Build(double[][] x)
    {
        var n = x.Length;
        var medoids = new int[_k];
        var nearest = new double[n];
        Array.Fill(nearest, double.MaxValue);
        var isMedoid = new bool[n];
        for (var m = 0; m < _k; m++)
        {
            // The first medoid minimises the summed distance; each further one maximises the reduction of it.
            var gain = new double[n];
            Parallel.For(0, n, ParallelOptions, c =>
            {
                if (isMedoid[c])
                {
                    gain[c] = double.NegativeInfinity;
                    return;
                }
                var g = 0.0;
                for (var i = 0; i < n; i++)
                {
                    var d = Distance(x[i], x[c]);
                    g += m == 0 ? -d : System.Math.Max(nearest[i] - d, 0);
                }
                gain[c] = g;
            });
            Token.ThrowIfCancellationRequested();
            var chosen = 0;
            for (var c = 1; c < n; c++)
                if (gain[c] > gain[chosen]) chosen = c;
            medoids[m] = chosen;
            isMedoid[chosen] = true;
            for (var i = 0; i < n; i++) nearest[i] = System.Math.Min(nearest[i], Distance(x[i], x[chosen]));
        }
        return medoids;
    }

    private double Assign(double[][] x, int[] medoids, double[] nearest, double[] second, int[] slot)
    {
        Parallel.For(0, x.Length, ParallelOptions, i =>
        {
            nearest[i] = second[i] = double.MaxValue;
            for (var m = 0; m < medoids.Length; m++)
            {
                var d = Distance(x[i], x[medoids[m]]);
                if (d < nearest[i])
                {
                    second[i] = nearest[i];
                    nearest[i] = d;
                    slot[i] = m;
                }
                else if (d < second[i]) second[i] = d;
            }
        });
        var cost = 0.0;
        foreach (var d in nearest) cost += d;
        return cost;
    }
}

/// <summary>The learned medoids.</summary>
public class KMedoidsClusterCollection
{
    internal KMedoidsClusterCollection(double[][] medoids) => Centroids = medoids;

    private double[][] Centroids { get; }

    /// <summary>Writes the zero-based index of the nearest medoid of each point into result.</summary>
    public int[] Decide(double[][] input, int[] result)
    {
        Parallel.For(0, input.Length, i =>
        {
            var best = 0;
            var bestD = double.MaxValue;
            for (var m = 0; m < Centroids.Length; m++)
            {
                var d = KMeansClustering.SquaredDistance(input[i], Centroids[m]);
                if (d < bestD)
                {
                    bestD = d;
                    best = m;
                }
            }
            result[i] = best;
        });
        return result;
    }
}
