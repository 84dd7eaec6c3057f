using System.Globalization;
using Jallavia.Breeze.Api.ML.Train;
using Jallavia.Breeze.Api.Util;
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
        {
            var inputs = session.InputMetadata.Select(input => input.Key == "Features"
                ? NamedOnnxValue.CreateFromTensor(input.Key, new DenseTensor<float>(features, [1, features.Length]))
                : input.Value.ElementDataType == TensorElementType.UInt32
                    ? NamedOnnxValue.CreateFromTensor(input.Key, new DenseTensor<uint>([1, 1]))
                    : NamedOnnxValue.CreateFromTensor(input.Key, new DenseTensor<float>([1, 1]))).ToList();
            using var outputs = session.Run(inputs);
            var predicted = outputs.First(o => o.Name.StartsWith("PredictedLabel")).AsTensor<uint>().Single();
            Assert.Equal(label, predicted);
        }
    }
}
