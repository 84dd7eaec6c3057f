// Part of the Accord stand-in (Accord.NET is not served on NuGet): k-means++ seeding and Lloyd iterations,
// used to start the Gaussian mixture as the framework does.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Accord.MachineLearning;

internal static class KMeansClustering
{
    internal static double SquaredDistance(double[] a, double[] b)
    {
        var s = 0.0;
        for (var j = 0; j < a.Length; j++)
        {
            var t = a[j] - b[j];
            s += t * t;
        }
        return s;
    }

    /// <summary>Zero-based cluster label of every point.</summary>
    internal static int[] Lloyd(double[][] x, int k, System.Random random, ParallelOptions options,
        CancellationToken token, out double[][] centroids)
    {
        int n = x.Length, d = x[0].Length;
        centroids = new double[k][];
        // k-means++: each further centre is drawn with probability proportional to its squared distance.
        centroids[0] = (double[])x[random.Next(n)].Clone();
        var dist = new double[n];
        for (var i = 0; i < n; i++) dist[i] = SquaredDistance(x[i], centroids[0]);
        for (var c = 1; c < k; c++)
        {
            var total = 0.0;
            for (var i = 0; i < n; i++) total += dist[i];
            var pick = random.NextDouble() * total;
            var chosen = n - 1;
            for (var i = 0; i < n; i++)
            {
                pick -= dist[i];
                if (pick < 0)
                {
                    chosen = i;
                    break;
                }
            }
            centroids[c] = (double[])x[chosen].Clone();
            for (var i = 0; i < n; i++) dist[i] = System.Math.Min(dist[i], SquaredDistance(x[i], centroids[c]));
        }

        var labels = new int[n];
        var cs = centroids;
        for (var it = 0; it < 100; it++)
        {
            token.ThrowIfCancellationRequested();
            var changed = 0;
            Parallel.For(0, n, options, i =>
            {
                var best = 0;
                var bestD = double.MaxValue;
                for (var c = 0; c < k; c++)
                {
                    var dd = SquaredDistance(x[i], cs[c]);
                    if (dd < bestD)
                    {
                        bestD = dd;
                        best = c;
                    }
                }
                if (labels[i] != best || it == 0)
                {
                    labels[i] = best;
                    Interlocked.Increment(ref changed);
                }
            });
            if (changed == 0) break;

            var sums = new double[k][];
            var counts = new int[k];
            for (var c = 0; c < k; c++) sums[c] = new double[d];
            for (var i = 0; i < n; i++)
            {
                counts[labels[i]]++;
                for (var j = 0; j < d; j++) sums[labels[i]][j] += x[i][j];
            }
            for (var c = 0; c < k; c++)
                if (counts[c] > 0)
                    for (var j = 0; j < d; j++) cs[c][j] = sums[c][j] / counts[c];
        }
        return labels;
    }
}
