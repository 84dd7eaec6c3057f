/*
 * Sums Array once and caches the total as the clustering sort key.
 */
using System.Linq;

namespace Jallavia.Breeze.Api.ML.Clustering.Utils;

public record ClusterXYArray(int X, int Y, float[] Array) {
    private float? _sumValue;

    public float SortValue() => _sumValue ??= Array.Sum();
}
