using Jallavia.Breeze.Api.ML.Clustering;
using Jallavia.Breeze.Api.ML.Clustering.Utils;
using Xunit;

namespace Jallavia.Tests.BreezeApi.Jobs;

public class ClusteringTests
{
    /// <summary>
    /// Three clusters of 40-band spectra far apart; X holds the true cluster, Y the row. (k-means projects onto
    /// at most 10 principal components first; ML.NET's PCA needs fewer components than bands.)
    /// </summary>
    private static List<ClusterXYArray> SeparatedSpectra()
    {
        var random = new Random(7);
        var points = new List<ClusterXYArray>();
        for (var i = 0; i < 60; i++)
        {
            var cluster = i % 3;
            var spectrum = Enumerable.Range(0, 40)
                .Select(band => cluster * 100f + band * (cluster + 1) + (float)random.NextDouble()).ToArray();
            points.Add(new ClusterXYArray(cluster, i, spectrum));
        }
        return points;
    }

    private static void AssertFindsClusters<TClustering>() where TClustering : IClustering
    {
        var points = SeparatedSpectra();
        var labels = new int[points.Count];

        TClustering.Compute(3, points, labels, CancellationToken.None);

        // Each label belongs to the point at the same position (k-means sorts the list itself).
        for (var i = 0; i < points.Count; i++)
            for (var j = 0; j < points.Count; j++)
                Assert.True((points[i].X == points[j].X) == (labels[i] == labels[j]),
                    $"{typeof(TClustering).Name}: points {i} and {j}");
    }

    [Fact]
    public void KMeansGmmAndKMedoidsSeparateWellSeparatedSpectra()
    {
        AssertFindsClusters<KMeans>();
        AssertFindsClusters<GmmClustering>();
        AssertFindsClusters<KMedoid>();
    }
}
