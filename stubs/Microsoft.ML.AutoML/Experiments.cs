// Stand-in for the Microsoft.ML.AutoML experiments (not served on NuGet): each experiment trains the
// allowed ML.NET trainers one after the other until the time budget is spent, evaluates every run on
// validation data (or by cross-validation) and picks the best run by the optimizing metric.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;

namespace Microsoft.ML.AutoML;

public static class MLContextExtension
{
    public static AutoCatalog Auto(this MLContext mlContext) => new(mlContext);
}

public sealed class AutoCatalog
{
    private readonly MLContext _context;

    internal AutoCatalog(MLContext context) => _context = context;

    public MulticlassClassificationExperiment CreateMulticlassClassificationExperiment(
        MulticlassExperimentSettings experimentSettings) => new(_context, experimentSettings);

    public RegressionExperiment CreateRegressionExperiment(RegressionExperimentSettings experimentSettings) =>
        new(_context, experimentSettings);
}

public abstract class ExperimentBase<TMetrics, TTrainer> where TMetrics : class
{
    private readonly ExperimentSettings _settings;
    protected readonly MLContext Context;

    private protected ExperimentBase(MLContext context, ExperimentSettings settings)
    {
        Context = context;
        _settings = settings;
    }

    private protected abstract IEnumerable<TTrainer> Trainers { get; }
    private protected abstract string RunName(TTrainer trainer);
    private protected abstract IEstimator<ITransformer> Pipeline(TTrainer trainer, string label, int minimumExamplesPerLeaf);
    private protected abstract TMetrics Evaluate(IDataView scored, string label);
    private protected abstract IEnumerable<TrainCatalogBase.CrossValidationResult<TMetrics>> CrossValidate(
        IDataView data, IEstimator<ITransformer> estimator, int folds, string label);
    /// <summary>The optimizing metric, turned so that higher is better.</summary>
    private protected abstract double Score(TMetrics metrics);

    private double SafeScore(TMetrics metrics) => metrics == null || double.IsNaN(Score(metrics)) ? double.NegativeInfinity : Score(metrics);

    private protected ExperimentResult<TMetrics> Run(IDataView train, IDataView validation, string label)
    {
        if (validation == null)
        {
            var split = Context.Data.TrainTestSplit(train, 0.2, seed: 1);
            train = split.TrainSet;
            validation = split.TestSet;
        }

        var leaf = MinimumExamplesPerLeaf(train);
        var runs = new List<RunDetail<TMetrics>>();
        // Each allowed trainer is fitted once here, with ML.NET's default hyperparameters apart
        // from the leaf size, in the order of the settings' trainer list. The public AutoML
        // instead searches over pipelines and hyperparameters, and it may try the same trainer
        // many times until the time budget runs out.
        foreach (var trainer in Budget())
        {
            var watch = Stopwatch.StartNew();
            IEstimator<ITransformer> estimator = null;
            try
            {
                estimator = Pipeline(trainer, label, leaf);
                var model = estimator.Fit(train);
                var metrics = Evaluate(model.Transform(validation), label);
                runs.Add(new RunDetail<TMetrics>
                {
                    TrainerName = RunName(trainer), Estimator = estimator, Model = model, ValidationMetrics = metrics,
                    RuntimeInSeconds = watch.Elapsed.TotalSeconds
                });
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                runs.Add(new RunDetail<TMetrics>
                {
                    TrainerName = RunName(trainer), Estimator = estimator, Exception = e,
                    RuntimeInSeconds = watch.Elapsed.TotalSeconds
                });
            }
        }

        return new ExperimentResult<TMetrics>
        {
            RunDetails = runs,
            BestRun = runs.Where(r => r.Model != null).OrderByDescending(r => SafeScore(r.ValidationMetrics)).FirstOrDefault()
        };
    }

    private protected CrossValidationExperimentResult<TMetrics> RunCrossValidation(IDataView train, uint folds, string label)
    {
        var leaf = MinimumExamplesPerLeaf(train);
        var runs = new List<CrossValidationRunDetail<TMetrics>>();
        // As in Run, each trainer gets a single cross-validated pipeline rather than a search over
        // hyperparameters as in the public AutoML. A run whose folds are empty or that threw is
        // never chosen as the best run.
        foreach (var trainer in Budget())
        {
            var watch = Stopwatch.StartNew();
            IEstimator<ITransformer> estimator = null;
            try
            {
                estimator = Pipeline(trainer, label, leaf);
                var results = CrossValidate(train, estimator, (int)folds, label)
                    .Select(r => new TrainResult<TMetrics> { Model = r.Model, ValidationMetrics = r.Metrics }).ToList();
                runs.Add(new CrossValidationRunDetail<TMetrics>
                {
                    TrainerName = RunName(trainer), Estimator = estimator, Results = results,
                    RuntimeInSeconds = watch.Elapsed.TotalSeconds
                });
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                runs.Add(new CrossValidationRunDetail<TMetrics>
                {
                    TrainerName = RunName(trainer), Estimator = estimator, Exception = e,
                    Results = Array.Empty<TrainResult<TMetrics>>(), RuntimeInSeconds = watch.Elapsed.TotalSeconds
                });
            }
        }

        return new CrossValidationExperimentResult<TMetrics>
        {
            RunDetails = runs,
            BestRun = runs.Where(r => r.Exception == null && r.Results.Any())
                .OrderByDescending(r => r.Results.Average(x => SafeScore(x.ValidationMetrics))).FirstOrDefault()
        };
    }

    /// <summary>The allowed trainers, as long as time is left (the first always runs).</summary>
    private IEnumerable<TTrainer> Budget()
    {
        var watch = Stopwatch.StartNew();
        var first = true;
        foreach (var trainer in Trainers)
        {
            _settings.CancellationToken.ThrowIfCancellationRequested();
            if (!first && watch.Elapsed.TotalSeconds >= _settings.MaxExperimentTimeInSeconds) yield break;
            first = false;
            yield return trainer;
        }
    }

    /// <summary>Tree trainers need leaves small enough for the data at hand.</summary>
    private static int MinimumExamplesPerLeaf(IDataView data)
    {
        var rows = data.GetRowCount();
        if (rows == null)
        {
            rows = 0;
            using var cursor = data.GetRowCursor(Array.Empty<DataViewSchema.Column>());
            while (cursor.MoveNext()) rows++;
        }
        // The leaf size is fixed from the row count as rows / 10, held between 1 and 20: 150 rows
        // give 15, 5 rows give 1 and 1000 rows give 20. The public AutoML varies the minimum
        // example count per leaf as a tuned hyperparameter instead.
        return (int)Math.Clamp(rows.Value / 10, 1, 20);
    }
}

public sealed class MulticlassClassificationExperiment
    : ExperimentBase<MulticlassClassificationMetrics, MulticlassClassificationTrainer>
{
    private readonly MulticlassExperimentSettings _settings;

    internal MulticlassClassificationExperiment(MLContext context, MulticlassExperimentSettings settings)
        : base(context, settings) => _settings = settings;

    public ExperimentResult<MulticlassClassificationMetrics> Execute(IDataView trainData, string labelColumnName = "Label") =>
        Run(trainData, null, labelColumnName);

    public CrossValidationExperimentResult<MulticlassClassificationMetrics> Execute(IDataView trainData,
        uint numberOfCVFolds, string labelColumnName = "Label") =>
        RunCrossValidation(trainData, numberOfCVFolds, labelColumnName);

    private protected override IEnumerable<MulticlassClassificationTrainer> Trainers => _settings.Trainers.ToList();

    private protected override string RunName(MulticlassClassificationTrainer trainer) => trainer switch
    {
        MulticlassClassificationTrainer.LightGbm or MulticlassClassificationTrainer.LbfgsMaximumEntropy
            or MulticlassClassificationTrainer.SdcaMaximumEntropy => trainer + "Multi",
        _ => trainer.ToString()
    };

    private protected override IEstimator<ITransformer> Pipeline(MulticlassClassificationTrainer trainer, string label, int leaf)
    {
        var binary = Context.BinaryClassification.Trainers;
        var multi = Context.MulticlassClassification.Trainers;
        IEstimator<ITransformer> Ova<T>(ITrainerEstimator<BinaryPredictionTransformer<T>, T> b) where T : class =>
            multi.OneVersusAll(b, labelColumnName: label);
        var linear = true;
        IEstimator<ITransformer> estimator;
        switch (trainer)
        {
            case MulticlassClassificationTrainer.AveragedPerceptronOva: estimator = Ova(binary.AveragedPerceptron()); break;
            case MulticlassClassificationTrainer.LinearSupportVectorMachinesOva: estimator = Ova(binary.LinearSvm()); break;
            case MulticlassClassificationTrainer.LbfgsLogisticRegressionOva: estimator = Ova(binary.LbfgsLogisticRegression()); break;
            case MulticlassClassificationTrainer.SgdCalibratedOva: estimator = Ova(binary.SgdCalibrated()); break;
            case MulticlassClassificationTrainer.LbfgsMaximumEntropy: estimator = multi.LbfgsMaximumEntropy(label); break;
            case MulticlassClassificationTrainer.SdcaMaximumEntropy: estimator = multi.SdcaMaximumEntropy(label); break;
            case MulticlassClassificationTrainer.FastForestOva:
                linear = false;
                estimator = Ova(binary.FastForest(minimumExampleCountPerLeaf: leaf));
                break;
            case MulticlassClassificationTrainer.FastTreeOva:
                linear = false;
                estimator = Ova(binary.FastTree(minimumExampleCountPerLeaf: leaf));
                break;
            case MulticlassClassificationTrainer.LightGbm:
                linear = false;
                estimator = multi.LightGbm(label, minimumExampleCountPerLeaf: leaf);
                break;
            default: throw new ArgumentOutOfRangeException(nameof(trainer), trainer, null);
        }

        // Labels become keys for the trainer, and predicted keys go back to the label values.
        IEstimator<ITransformer> pipeline = Context.Transforms.Conversion.MapValueToKey(label, label);
        if (linear) pipeline = pipeline.Append(Context.Transforms.NormalizeMinMax("Features"));
        return pipeline.Append(estimator).Append(Context.Transforms.Conversion.MapKeyToValue("PredictedLabel"));
    }

    private protected override MulticlassClassificationMetrics Evaluate(IDataView scored, string label) =>
        Context.MulticlassClassification.Evaluate(scored, label);

    private protected override IEnumerable<TrainCatalogBase.CrossValidationResult<MulticlassClassificationMetrics>> CrossValidate(
        IDataView data, IEstimator<ITransformer> estimator, int folds, string label) =>
        Context.MulticlassClassification.CrossValidate(data, estimator, folds, label, seed: 1);

    private protected override double Score(MulticlassClassificationMetrics m) => _settings.OptimizingMetric switch
    {
        MulticlassClassificationMetric.MicroAccuracy => m.MicroAccuracy,
        MulticlassClassificationMetric.MacroAccuracy => m.MacroAccuracy,
        MulticlassClassificationMetric.LogLoss => -m.LogLoss,
        MulticlassClassificationMetric.LogLossReduction => m.LogLossReduction,
        MulticlassClassificationMetric.TopKAccuracy => m.TopKAccuracy,
        _ => throw new ArgumentOutOfRangeException()
    };
}

public sealed class RegressionExperiment : ExperimentBase<RegressionMetrics, RegressionTrainer>
{
    private readonly RegressionExperimentSettings _settings;

    internal RegressionExperiment(MLContext context, RegressionExperimentSettings settings)
        : base(context, settings) => _settings = settings;

    public ExperimentResult<RegressionMetrics> Execute(IDataView trainData, IDataView validationData,
        string labelColumnName = "Label") => Run(trainData, validationData, labelColumnName);

    public CrossValidationExperimentResult<RegressionMetrics> Execute(IDataView trainData, uint numberOfCVFolds,
        string labelColumnName = "Label") => RunCrossValidation(trainData, numberOfCVFolds, labelColumnName);

    private protected override IEnumerable<RegressionTrainer> Trainers => _settings.Trainers.ToList();

    private protected override string RunName(RegressionTrainer trainer) => trainer switch
    {
        RegressionTrainer.LbfgsPoissonRegression => trainer.ToString(),
        RegressionTrainer.StochasticDualCoordinateAscent => "SdcaRegression",
        _ => trainer + "Regression"
    };

    private protected override IEstimator<ITransformer> Pipeline(RegressionTrainer trainer, string label, int leaf)
    {
        var t = Context.Regression.Trainers;
        IEstimator<ITransformer> linear(IEstimator<ITransformer> e) => Context.Transforms.NormalizeMinMax("Features").Append(e);
        return trainer switch
        {
            RegressionTrainer.FastForest => t.FastForest(label, minimumExampleCountPerLeaf: leaf),
            RegressionTrainer.FastTree => t.FastTree(label, minimumExampleCountPerLeaf: leaf),
            RegressionTrainer.FastTreeTweedie => t.FastTreeTweedie(label, minimumExampleCountPerLeaf: leaf),
            RegressionTrainer.LightGbm => t.LightGbm(label, minimumExampleCountPerLeaf: leaf),
            RegressionTrainer.OnlineGradientDescent => linear(t.OnlineGradientDescent(label)),
            RegressionTrainer.LbfgsPoissonRegression => linear(t.LbfgsPoissonRegression(label)),
            RegressionTrainer.StochasticDualCoordinateAscent => linear(t.Sdca(label)),
            _ => throw new ArgumentOutOfRangeException(nameof(trainer), trainer, null)
        };
    }

    private protected override RegressionMetrics Evaluate(IDataView scored, string label) =>
        Context.Regression.Evaluate(scored, label);

    private protected override IEnumerable<TrainCatalogBase.CrossValidationResult<RegressionMetrics>> CrossValidate(
        IDataView data, IEstimator<ITransformer> estimator, int folds, string label) =>
        Context.Regression.CrossValidate(data, estimator, folds, label, seed: 1);

    private protected override double Score(RegressionMetrics m) => _settings.OptimizingMetric switch
    {
        RegressionMetric.RSquared => m.RSquared,
        RegressionMetric.MeanAbsoluteError => -m.MeanAbsoluteError,
        RegressionMetric.MeanSquaredError => -m.MeanSquaredError,
        RegressionMetric.RootMeanSquaredError => -m.RootMeanSquaredError,
        _ => throw new ArgumentOutOfRangeException()
    };
}
