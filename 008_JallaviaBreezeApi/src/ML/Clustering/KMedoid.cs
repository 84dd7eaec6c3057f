/*
 * Clusters feature vectors with Accord's k-medoids, seeded by PAM build, and writes one label per
 * vector into yMatrix. Training uses a copy ordered by element sum, and labels are then decided
 * for xMatrix in its given order, so yMatrix[i] matches xMatrix[i]. The static constructor seeds
 * Accord's shared random generator once.
 */
using Accord.MachineLearning;
using NLog;
using Jallavia.Breeze.Api.ML.Clustering.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Accord.Statistics.Distributions.Multivariate;
using Random = Accord.Math.Random;

namespace Jallavia.Breeze.Api.ML.Clustering;

public abstract class KMedoid : IClustering {

    static KMedoid() {
        Logger = LogManager.GetCurrentClassLogger();
        Random.Generator.Seed = 0;
    }

    private static readonly Logger Logger;

    public static void Compute(int numberOfClusters, in List<ClusterXYArray> xMatrix, in int[] yMatrix,
        CancellationToken cancellationToken) {

        // Half the processors run in parallel, and at least one.
        var algorithm = new KMedoids(numberOfClusters) {
            ParallelOptions = new ParallelOptions {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2)
            },
            Token = cancellationToken,
            Tolerance = 0.2,
            ComputeError = false,
            MaxIterations = 1,
            Initialization = Seeding.PamBuild
        };
        
        
        // The first timing covers both the data conversion and the training.
        var stopWatch = System.Diagnostics.Stopwatch.StartNew();
        var data = xMatrix.OrderBy(xy => xy.SortValue()).Select(xy => xy.Array.Select(x => (double)x).ToArray())
            .ToArray();
        var clusters = algorithm.Learn(data);
        stopWatch.Stop();
        Logger.Debug($"Training clustering model in {stopWatch.Elapsed.TotalSeconds:n}s");
        stopWatch.Restart();

        clusters.Decide(xMatrix.Select(xy => xy.Array.Select(x => (double)x).ToArray()).ToArray(), yMatrix);
        // Accord labels start at 0, so adding 1 turns medoid 0 into label 1.
        for (var i = 0; i < yMatrix.Length; i++) yMatrix[i]++; //adjust index
        stopWatch.Stop();
        Logger.Debug($"Inference done in {stopWatch.Elapsed.TotalSeconds:n}s");
    }
}
