using Jallavia.Breeze.Api.ML.Clustering;
using Jallavia.Breeze.Api.ML.Clustering.Utils;
using Jallavia.Breeze.Api.Util;
using MathNet.Numerics.LinearAlgebra;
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

    /// <summary>
    /// Centred samples spread 2 along the first band and 1 along the second: the squared singular
    /// values are 8 and 2, so the components explain 0.8 and 0.2 of the variance.
    /// </summary>
    [Fact]
    public void BreezePcaExplainsTheVarianceShareOfEachComponent()
    {
        var matrix = CreateMatrix.DenseOfRowArrays(new[] { 2f, 0f }, new[] { -2f, 0f }, new[] { 0f, 1f }, new[] { 0f, -1f });

        var pca = new BreezePca(matrix);

        Assert.Equal(0.8f, pca.ExplainedVariance[0], 4);
        Assert.Equal(0.2f, pca.ExplainedVariance[1], 4);
    }

    /// <summary>
    /// Asking for as many training points as there are, with values 0 to 12 whose summed bin
    /// edges end just below 12, marks every point and returns.
    /// </summary>
    [Fact]
    public void MarkTrainTestMarksEveryPointWhenAllAreAskedFor()
    {
        var points = Enumerable.Range(0, 13).Select(i => new BreezePca.PointValue(i, 0, i)).ToList();

        var marking = Task.Run(() => BreezePcaHelper.MarkTrainTest(points, points.Count));

        Assert.True(marking.Wait(TimeSpan.FromSeconds(10)), "MarkTrainTest did not return");
        Assert.Equal(13, marking.Result);
        Assert.All(points, p => Assert.True(p.Train));
    }
}
