/*
 * Clusters feature vectors with an Accord Gaussian mixture model and writes one label per input
 * into yMatrix. The model trains on a copy ordered by each vector's element sum, then labels
 * xMatrix in its given order, so yMatrix[i] belongs to xMatrix[i]. The static constructor seeds
 * Accord's shared random generator once, when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Accord.MachineLearning;
using Accord.Statistics.Distributions.Fitting;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using NLog;
using Jallavia.Breeze.Api.ML.Clustering.Utils;
using Random = Accord.Math.Random;

namespace Jallavia.Breeze.Api.ML.Clustering;

public abstract class GmmClustering : IClustering {

    static GmmClustering() {
        Logger = LogManager.GetCurrentClassLogger();
        Random.Generator.Seed = 0;
    }

    private static readonly Logger Logger;

    public static void Compute(int numberOfClusters, in List<ClusterXYArray> xMatrix, in int[] yMatrix,
        CancellationToken cancellationToken) {

        // Only one initialization and one iteration run, with all components sharing one
        // covariance; half the processors, and at least one, work in parallel.
        var algorithm = new GaussianMixtureModel(numberOfClusters) {
            ParallelOptions = new ParallelOptions {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = System.Math.Max(1, Environment.ProcessorCount / 2)
            },
            Token = cancellationToken,
            Options = new NormalOptions { Shared = true },
            ComputeLabels = true,
            Initializations = 1,
            MaxIterations = 1,
            UseLogarithm = true,
            ComputeLogLikelihood = false
        };
        
        var stopWatch = System.Diagnostics.Stopwatch.StartNew();
        
        var data = xMatrix.OrderBy(xy => xy.SortValue()).Select(xy => xy.Array.Select(x => (double)x).ToArray())
            .ToArray();
        stopWatch.Stop();
        // data[0] throws when xMatrix is empty.
        Logger.Debug($"Data transformation {stopWatch.Elapsed.TotalSeconds:n}s {data.Length}x{data[0].Length}");
        stopWatch.Restart();

        var clusters = algorithm.Learn(data);
        stopWatch.Stop();
        Logger.Debug($"Training clustering model in {stopWatch.Elapsed.TotalSeconds:n}s");
        stopWatch.Restart();

        clusters.Decide(xMatrix.Select(xy => xy.Array.Select(x => (double)x).ToArray()).ToArray(), yMatrix);
        // Accord labels start at 0; adding 1 gives labels from 1, matching the ML.NET k-means ids.
        for (var i = 0; i < yMatrix.Length; i++) yMatrix[i]++; //adjust index
        stopWatch.Stop();
        Logger.Debug($"Inference done in {stopWatch.Elapsed.TotalSeconds:n}s");
    }
}
