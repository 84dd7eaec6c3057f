/*
 * Clusters feature vectors with an ML.NET pipeline that projects them onto principal components
 * and then runs k-means, writing one cluster id per vector into yMatrix. ML.NET numbers these
 * clusters from 1. The caller's xMatrix list is sorted in place by element sum, so yMatrix[i]
 * refers to xMatrix[i] in that sorted order. One ClusteringModel instance is reused both to stream
 * the training rows and to hold each row during prediction, and the MLContext seed of 0 makes runs
 * repeatable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;
using NLog;
using Jallavia.Breeze.Api.ML.Clustering.Utils;
using Jallavia.Breeze.Api.ML.Train;

namespace Jallavia.Breeze.Api.ML.Clustering;

public abstract class KMeans : IClustering {

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public static void Compute(int numberOfClusters, in List<ClusterXYArray> xMatrix, in int[] yMatrix,
        CancellationToken cancellationToken) {

        xMatrix.Sort((x, y) => x.SortValue().CompareTo(y.SortValue()));
        var mlContext = new MLContext(seed: 0);

        // This is a byte count for Buffer.BlockCopy, not an element count: e.g. 224 floats give
        // 896 bytes. Every Array has to be as long as the first one.
        var numberOfElementsToCopy = xMatrix[0].Array.Length * sizeof(float);
        var schemaDefinition = SchemaDefinition.Create(typeof(ClusteringModel));
        // Gives the Features column a fixed size taken from the first row, e.g. a 224-element
        // Single vector.
        schemaDefinition["Features"].ColumnType = new VectorDataViewType(NumberDataViewType.Single, xMatrix[0].Array.Length);
        var kmeans = new KMeansTrainer.Options {
            NumberOfClusters = numberOfClusters,
            OptimizationTolerance = 1e-6f,
            InitializationAlgorithm = KMeansTrainer.InitializationAlgorithm.KMeansPlusPlus
        };

        var predictOnObject = new ClusteringModel { Features = new float[xMatrix[0].Array.Length] };
        var wholeDataview = mlContext.Data.LoadFromEnumerable(Enumerate(xMatrix), schemaDefinition);

        // The PCA rank is capped at 10, so 224 features become 10 components and 4 features stay
        // 4. The cache checkpoint keeps the projected rows, so k-means does not run the enumerator
        // again on every pass.
        var estimatorPipeline = mlContext.Transforms
            .ProjectToPrincipalComponents("Features", rank: Math.Min(10, xMatrix[0].Array.Length))
            .AppendCacheCheckpoint(mlContext)
            .Append(mlContext.Clustering.Trainers.KMeans(kmeans));
        
        var sw = Stopwatch.StartNew();
        try {
            var model = estimatorPipeline.Fit(wholeDataview);
            sw.Stop();
            Logger.Debug($"Training clustering model and pca in {sw.Elapsed.TotalSeconds:n}s");
            sw.Restart();

            var predictionEngine = mlContext.Model.CreatePredictionEngine<ClusteringModel, ClusterPrediction>(model, wholeDataview.Schema);
            var clusterPrediction = new ClusterPrediction();

            // On cancellation the loop stops early, and the remaining yMatrix entries keep their
            // old values.
            for (var i = 0; i < xMatrix.Count && !cancellationToken.IsCancellationRequested; i++) {
                Buffer.BlockCopy(xMatrix[i].Array, 0, predictOnObject.Features, 0, numberOfElementsToCopy);
                predictionEngine.Predict(predictOnObject, ref clusterPrediction);
                yMatrix[i] = (int)clusterPrediction.PredictedClusterId;
            }
            sw.Stop();
            Logger.Debug($"Applying model done in: {sw.Elapsed.TotalSeconds:n}s");
            
        } catch (InvalidOperationException e) when (e.Message.StartsWith("Not enough distinct instances to populate") ||e.Message == "Failed to initialize clusters: too few examples"){
            // Only the two too-few-data messages are rewrapped; any other
            // InvalidOperationException passes through unchanged.
            throw new TrainHandler.MachineLearningException(e);
        }
        return;

        // Yields the same object each time, refilled with the next row, so each row must be read
        // before the enumerator advances.
        IEnumerable<ClusteringModel> Enumerate(List<ClusterXYArray> xMatrix) {
            for (var i = 0; i < xMatrix.Count; i++) {
                Buffer.BlockCopy(xMatrix[i].Array, 0, predictOnObject.Features, 0, numberOfElementsToCopy);
                yield return predictOnObject;
            }
        }
    }

    private class ClusteringModel {
        public float[] Features;

        [ColumnName("PredictedLabel")]
        public uint PredictedClusterId;
    }
    
    /// <summary>
    /// Receives the prediction: PredictedLabel holds the cluster id and Score holds one value per
    /// cluster.
    /// </summary>
    private class ClusterPrediction
    {
        [ColumnName("PredictedLabel")]
        public uint PredictedClusterId;
        [ColumnName("Score")]
        public float[] Distances;
    }
}
