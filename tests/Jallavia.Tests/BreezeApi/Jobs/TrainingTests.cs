using System.Globalization;
using Jallavia.Breeze.Api.ML.Train;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Client.Core.Commands;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Xunit;

namespace Jallavia.Tests.BreezeApi.Jobs;

public class TrainingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("train-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Rows "label;f1;f2;f3" of three classes far apart in feature space.</summary>
    private static List<(uint label, float[] features)> Rows(int seed)
    {
        var random = new Random(seed);
        return Enumerable.Range(0, 60).Select(i =>
        {
            var label = (uint)(i % 3 + 1);
            return (label, new[] { label * 10 + (float)random.NextDouble(), -5f * label + (float)random.NextDouble(), (float)random.NextDouble() });
        }).ToList();
    }

    private string Write(string name, List<(uint label, float[] features)> rows)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllLines(path, rows.Select(r =>
            r.label + ";" + string.Join(";", r.features.Select(f => f.ToString(CultureInfo.InvariantCulture)))));
        return path;
    }

    /// <summary>Runs the exported model on one row; the trimmed model takes the features alone.</summary>
    private static T Predict<T>(InferenceSession session, float[] features, string output)
    {
        Assert.Equal("Features", Assert.Single(session.InputMetadata).Key);
        using var outputs = session.Run([NamedOnnxValue.CreateFromTensor("Features", new DenseTensor<float>(features, [1, features.Length]))]);
        return outputs.First(o => o.Name.StartsWith(output)).AsTensor<T>().Single();
    }

    [Fact]
    public void TrainHandlerTrainsAClassifierWhoseExportedOnnxModelPredictsTheTrainingLabels()
    {
        var train = Rows(1);
        var command = new TrainCommand
        {
            DataFile = Write("train.csv", train),
            TestDataFile = Write("test.csv", Rows(2)),
            ModelFilePath = Path.Combine(_dir, "model.onnx"),
            Type = "Classification",
            Method = "SdcaMaximumEntropy",
            Metric = "MicroAccuracy",
            NumberOfFolds = 3,
            TopK = 1,
            Time = 30
        };

        var results = new TrainHandler(command).Perform(BreezeProgressImpl.CreateEmpty());

        Assert.NotNull(results);
        Assert.Equal("SdcaMaximumEntropy", results[0].AlgorithmName);
        Assert.Equal(1.0, results[0].AccuracyTest);

        using var session = new InferenceSession(command.ModelFilePath);
        foreach (var (label, features) in train)
            Assert.Equal(label, Predict<uint>(session, features, "PredictedLabel"));

        // The prediction path runs the file in OnnxRtModule, a block of spectra at a time.
        using var runOptions = new RunOptions();
        var module = new OnnxRtModule(OnnxRtModule.ModelType.Classification, train.Count, 3, session, runOptions);
        var labels = new FloatMatrix(1, train.Count);
        module.Apply(train.SelectMany(r => r.features).ToArray(), labels);
        Assert.Equal(train.Select(r => (float)r.label), labels.Data.Take(train.Count));
    }

    [Fact]
    public void TrainHandlerTrainsARegressionNamedByItsTrainerWhoseOnnxModelPredictsTheValues()
    {
        // value = 2 * f1 + 3 * f2 + 1 on a grid of whole numbers.
        var rows = (from f1 in Enumerable.Range(0, 8) from f2 in Enumerable.Range(0, 8)
            select ((uint)(2 * f1 + 3 * f2 + 1), new float[] { f1, f2 })).ToList();
        var command = new TrainCommand
        {
            DataFile = Write("train.csv", rows),
            TestDataFile = Write("test.csv", rows.Where((_, i) => i % 3 == 0).ToList()),
            ModelFilePath = Path.Combine(_dir, "model.onnx"),
            Type = "Quantification",
            Method = "StochasticDualCoordinateAscent",
            Metric = "RSquared",
            NumberOfFolds = 3,
            Time = 30
        };

        var results = new TrainHandler(command).Perform(BreezeProgressImpl.CreateEmpty());

        // The result names the trainer as the client chooses it again.
        Assert.Equal("StochasticDualCoordinateAscent", Assert.Single(results).AlgorithmName);
        // SDCA's fit depends on the cores it runs on: R² about 0.99 on four cores, 0.92 on one or two.
        Assert.True(results[0].AccuracyTest > 0.9, "R² " + results[0].AccuracyTest);
        using var session = new InferenceSession(command.ModelFilePath);
        // Values run from 1 to 36; the exported model is off by about 0.7 on average, or 1.9 on one or two cores.
        var meanError = rows.Average(r => Math.Abs(r.Item1 - Predict<float>(session, r.Item2, "Score")));
        Assert.True(meanError < 2.5, "mean error " + meanError);
    }
}
