/*
 * Compute is static abstract, so it is called on the implementing type, usually through a generic
 * type parameter, and not on an instance.
 */
using Jallavia.Breeze.Api.ML.Clustering.Utils;

namespace Jallavia.Breeze.Api.ML.Clustering;

public interface IClustering
{
    static abstract void Compute(int numberOfClusters, in List<ClusterXYArray> xMatrix, in int[] yMatrix,
        CancellationToken cancellationToken);
}
