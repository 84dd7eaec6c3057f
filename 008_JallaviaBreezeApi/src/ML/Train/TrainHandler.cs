/*
 * Runs ML.NET AutoML experiments on semicolon-separated text files for classification or
 * regression, exports the chosen model to ONNX, and returns one evaluation row per trainer. The
 * constructor reads the command settings and loads the train and test views once, shaped by model
 * type. Perform then picks the plain or cross-validating experiment for that type; each variant
 * writes the model file before Perform reopens it with ONNX Runtime. In every variant the best
 * run's row is prepended and rows are grouped by algorithm name, so the best run's row is the one
 * kept for its trainer. Every metric lookup parses the _metric string into the AutoML metric enum
 * for the model type.
 */
using System.Globalization;
using NLog;
using Microsoft.ML;
using Microsoft.ML.AutoML;
using Microsoft.ML.Data;
using Microsoft.ML.OnnxRuntime;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Hardware.Device.Util;
#pragma warning disable CS0618

namespace Jallavia.Breeze.Api.ML.Train;

public class TrainHandler
{
    /// <summary>
    /// Both views are loaded in the constructor and are non-null afterwards, because a missing or
    /// empty test file throws there.
    /// </summary>
    private readonly IDataView _trainDataView;
    private readonly IDataView _testDataView;
    private readonly uint _maxExperimentTimeInSeconds;

    private readonly MLContext _mlContext;

    /// <summary>
    /// Column count of the first data line minus one, since column 0 is the label. For example
    /// "3;0.1;0.2;0.5" splits into 4 parts, giving 3 features.
    /// </summary>
    private readonly int _numberOfFeatures;
    /// <summary>
    /// Passed as topKPredictionCount to every multiclass evaluation.
    /// </summary>
    private readonly int _topK;
    /// <summary>
    /// Used only for clustering, as the key limit when mapping Label to a key.
    /// </summary>
    private readonly int _numberOfClusters;
    /// <summary>
    /// "Auto" lets AutoML try its default trainers; any other value is converted to a single
    /// trainer enum and replaces the trainer list.
    /// </summary>
    private readonly string _method;
    /// <summary>
    /// Name of a MulticlassClassificationMetric or RegressionMetric member. It is parsed on each
    /// use, so a name that matches neither enum throws when the experiment first needs it.
    /// </summary>
    private readonly string _metric;
    private readonly Analyse.ModelType.InnerEnum _type;
    private readonly string _modelFilePath;
    private readonly bool _crossValidateAllExperiments;
    private readonly uint _numberOfFolds;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    
    /// <summary>
    /// Accuracy holds several metrics joined by ';' in the order set by GetAccuracyString.
    /// AlgorithmName has an init accessor so Perform can rewrite it with a 'with' expression.
    /// </summary>
    public record EvaluationResult()
    {
        public string DisplayName { get; }
        public string AlgorithmName { get; init; }
        public string Accuracy { get; }
        public double RuntimeInSeconds { get; }
        /// <summary>
        /// Filled only for the best run's row: the chosen metric measured on the test data.
        /// </summary>
        public double? AccuracyTest { get; }
        
        /// <summary>
        /// Average of the chosen metric over cross-validation folds. Left null on ordinary non-best
        /// rows.
        /// </summary>
        public double? CrossValidationResults { get; }

        public EvaluationResult(string algorithmName, string accuracy, double runtimeInSeconds, double? accuracyTest = null, double? crossValidationResults = null) : this()
        {
            // Both names come from the normalized trainer name, so AlgorithmName can be compared
            // with enum names and used as the grouping key.
            DisplayName = PrettyPrintTrainerName(ExperimentResultTrainerNameToActual(algorithmName));
            AlgorithmName = ExperimentResultTrainerNameToActual(algorithmName);
            Accuracy = accuracy;
            RuntimeInSeconds = runtimeInSeconds;
            AccuracyTest = accuracyTest;
            CrossValidationResults = crossValidationResults;
        }
    }


    /// <summary>
    /// Order matters here: the train file is checked and _numberOfFeatures is computed before
    /// GetModelInputs, because the loader's Features column width depends on it. The MLContext seed
    /// is fixed at 1, so random steps repeat from run to run.
    /// </summary>
    public TrainHandler(TrainCommand command)
    {
        var trainDataFile = command.DataFile;
        var testDataFile = command.TestDataFile;
        _numberOfClusters = command.NumberOfClusters;
        _topK = command.TopK;
        _type = command.Type.ToEnum<Analyse.ModelType.InnerEnum>();
        _mlContext = new MLContext(1);
        _crossValidateAllExperiments = command.ValidateAllExperiments;

        if (!File.Exists(trainDataFile))
            throw new MachineLearningException("No training data found: " + trainDataFile);
        // The loader has HasHeader = false, so the first line counted here is a data row.
        _numberOfFeatures = File.ReadLines(trainDataFile).First().Split(";").Length - 1; 
        _trainDataView = GetModelInputs(trainDataFile);

        // The test file must be named, must exist and must be non-empty; otherwise construction
        // fails.
        if (!string.IsNullOrEmpty(testDataFile) && File.Exists(testDataFile) && new FileInfo(testDataFile).Length > 0)
            _testDataView = GetModelInputs(testDataFile);
        else
        {
            throw new MachineLearningException("No test data found: " + testDataFile);
        }

        _method = command.Method;
        _metric = command.Metric;
        _numberOfFolds = command.NumberOfFolds;
        _maxExperimentTimeInSeconds = (uint)command.Time;
        _modelFilePath = command.ModelFilePath;
    }

    /// <summary>
    /// Returns (display name, trainer enum name) pairs for a UI-style list. The type string must
    /// match exactly. Quantification leaves out Ols, Clustering has one fixed entry, and any other
    /// type throws.
    /// </summary>
    public static List<(string displayName, string trainer)> GetAvailableAlgorithms(string type)
    {
        return type switch
        {
            "Classification" => Enum.GetNames(typeof(MulticlassClassificationTrainer))
                .Select(n => (PrettyPrintTrainerName(n), n))
                .ToList(),
            "Quantification" => Enum.GetNames(typeof(RegressionTrainer)).Where(x => x != "Ols")
                .Select(n => (PrettyPrintTrainerName(n), n))
                .ToList(),
            "Clustering" => [("K-means", "K-means")],
            _ => throw new ArgumentException("Type not recognized: " + type)
        };
    }

    /// <summary>
    /// Column 0 is read twice: as UInt32 "Label" for classification and as Single "LabelFeaturized"
    /// for regression. Each type then drops the copy it does not use. Clustering keeps both and
    /// maps Label to a key type capped at _numberOfClusters values.
    /// </summary>
    private IDataView GetModelInputs(string inputFile)
    {
        var columns = new TextLoader.Column[]
        {
            new("Label", DataKind.UInt32, 0),
            new("LabelFeaturized", DataKind.Single, 0),
            new("Features", DataKind.Single, 1, _numberOfFeatures)
        };

        // Fixing '.' as decimal marker and ';' as separator makes parsing independent of the
        // current culture.
        var loader = _mlContext.Data.CreateTextLoader(new TextLoader.Options
        {
            DecimalMarker = '.',
            Separators = [';'],
            HasHeader = false,
            Columns = columns
        });

        var data = loader.Load(inputFile);
        return _type switch
        {
            Analyse.ModelType.InnerEnum.Classification => _mlContext.Transforms.DropColumns("LabelFeaturized").Fit(data).Transform(data),
            Analyse.ModelType.InnerEnum.Quantification => _mlContext.Transforms.DropColumns("Label").Fit(data).Transform(data),
            Analyse.ModelType.InnerEnum.Clustering =>
                _mlContext.Transforms.Conversion.MapValueToKey("Label", maximumNumberOfKeys: _numberOfClusters).Fit(data).Transform(data),
            _ => data
        };
    }

    /// <summary>
    /// Classification and quantification are the only supported types; anything else throws
    /// NotImplementedException. Regression rows named "Sdca" are renamed to the RegressionTrainer
    /// enum name so they match the names GetAvailableAlgorithms lists.
    /// </summary>
    public List<EvaluationResult> Perform(IBreezeProgress pManager, string versionString="TEST")
    {
        List<EvaluationResult>? evaluationResults = _type switch
        {
            Analyse.ModelType.InnerEnum.Classification => ClassificationExperiment(pManager.Token).ToList(),
            Analyse.ModelType.InnerEnum.Quantification => RegressionExperiment(pManager.Token)
                .Select(x => x with
                {
                    AlgorithmName = x.AlgorithmName == "Sdca"
                        ? RegressionTrainer.StochasticDualCoordinateAscent.ToString()
                        : x.AlgorithmName
                })
                .ToList(),
            _ => throw new NotImplementedException()
        };

        // Trims the exported model with versionString and opens it in an InferenceSession as a
        // load check. If any exception occurs, the warning is logged and null is returned instead
        // of the result list.
        try
        {
            OnnxUtils.TrimModel(versionString, _modelFilePath);
            using var session = new InferenceSession(_modelFilePath);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to load onnx model from file");
            evaluationResults = null;
        }

        return evaluationResults;
    }

    /// <summary>
    /// Picks the configured metric from classification metrics. Null metrics give null; a metric
    /// outside these five throws.
    /// </summary>
    private double? GetMetricFromResult(MulticlassClassificationMetrics? metrics)
    {
        return Enum.Parse<MulticlassClassificationMetric>(_metric) switch
        {
            MulticlassClassificationMetric.MicroAccuracy => metrics?.MicroAccuracy,
            MulticlassClassificationMetric.MacroAccuracy => metrics?.MacroAccuracy,
            MulticlassClassificationMetric.LogLoss => metrics?.LogLoss,
            MulticlassClassificationMetric.LogLossReduction => metrics?.LogLossReduction,
            MulticlassClassificationMetric.TopKAccuracy => metrics?.TopKAccuracy,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Fields are written in invariant culture as
    /// MacroAccuracy;LogLoss;LogLossReduction;MicroAccuracy;TopK. A supplied topK replaces the last
    /// field. Without one, a TopKAccuracy of 0 is written as "-1", for example
    /// "0.9;0.3;0.6;0.92;-1".
    /// </summary>
    private static string? GetAccuracyString(MulticlassClassificationMetrics? metrics, double? topK = null)
    {
        if (metrics == null)
            return null;
        return $"{metrics.MacroAccuracy.ToString(CultureInfo.InvariantCulture)};{metrics.LogLoss.ToString(CultureInfo.InvariantCulture)};{metrics.LogLossReduction.ToString(CultureInfo.InvariantCulture)};{metrics.MicroAccuracy.ToString(CultureInfo.InvariantCulture)};{(topK?.ToString(CultureInfo.InvariantCulture) ?? (metrics.TopKAccuracy == 0? "-1" : metrics.TopKAccuracy.ToString(CultureInfo.InvariantCulture)))}";
    }

    /// <summary>
    /// Restricts the trainers when a single method is chosen and hands off to the cross-validation
    /// variant when requested. Otherwise it trains on the training view and exports the best model
    /// to ONNX before building the rows.
    /// </summary>
    private List<EvaluationResult> ClassificationExperiment(CancellationToken cancellationToken)
    {
        Logger.Info("Running classifications experiments");

        var experimentSettings = new MulticlassExperimentSettings
        {
            MaxExperimentTimeInSeconds = _maxExperimentTimeInSeconds,
            CancellationToken = cancellationToken,
            OptimizingMetric = Enum.Parse<MulticlassClassificationMetric>(_metric)
        };

        if (IsSingleAlgorithm())
        {
            experimentSettings.Trainers.Clear();
            experimentSettings.Trainers.Add(_method.ToEnum<MulticlassClassificationTrainer>());
        }

        var mlContext = _mlContext.Auto();
        var experiment = mlContext.CreateMulticlassClassificationExperiment(experimentSettings);

        if (_crossValidateAllExperiments)
            return CrossValidationClassificationExperiment(experiment);
        
        var result = experiment.Execute(_trainDataView);
        var trainedModel = result.BestRun.Model;

        // Test-set metrics supply AccuracyTest for the best row.
        var testDataFeatured = trainedModel.Transform(_testDataView);
        var metrics = _mlContext.MulticlassClassification.Evaluate(testDataFeatured, topKPredictionCount: _topK);
        
        // Top-K accuracy on the training data becomes the last field of the best row's accuracy
        // string.
        var topK = _mlContext.MulticlassClassification.Evaluate(trainedModel.Transform(_trainDataView),topKPredictionCount: _topK);
        // Refits the best estimator with ML.NET's default fold count, not _numberOfFolds.
        var crossValidationResults = _mlContext.MulticlassClassification.CrossValidate(_trainDataView, result.BestRun.Estimator);

        using (var stream = File.Create(_modelFilePath))
            _mlContext.Model.ConvertToOnnx(trainedModel, _trainDataView, stream);

        var evaluationResult = new EvaluationResult(
            result.BestRun.TrainerName,
            GetAccuracyString(result.BestRun.ValidationMetrics, topK.TopKAccuracy),
            result.BestRun.RuntimeInSeconds,
            GetMetricFromResult(metrics),
            crossValidationResults.Average(r => GetMetricFromResult(r.Metrics)));
        Logger.Debug(evaluationResult);

        // Every run gets a row, sorted by its Accuracy string. This is a string comparison, so the
        // leading MacroAccuracy text decides. The best row is prepended, and GroupBy keeps the
        // first row per AlgorithmName in first-seen order, so the best row wins for its trainer.
        return result.RunDetails
            .Select(r => new EvaluationResult(r.TrainerName, GetAccuracyString(r.ValidationMetrics), r.RuntimeInSeconds))
            .OrderByDescending(r => r.Accuracy)
            .Prepend(evaluationResult)
            .GroupBy(e => e.AlgorithmName)
            .Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Runs AutoML with _numberOfFolds folds. The best estimator is refit on the whole training
    /// set, and that refit model is both exported and evaluated on train and test.
    /// </summary>
    private List<EvaluationResult> CrossValidationClassificationExperiment(MulticlassClassificationExperiment experiment)
    {
        var result = experiment.Execute(_trainDataView, _numberOfFolds);
        var best = result.BestRun;

        if (best == null)
            throw new MachineLearningException("No model could be created");

        if (!IsTopK)
        {
            // Rejects a best run whose chosen metric is within 0.0001 of zero in every fold. A
            // null fold metric falls back to the negated first-fold metric. The check is skipped
            // for top-K, where zero is reported as -1 instead.
            if (best.Results.All(r =>
                {
                    const double epsilon = 0.0001f;
                    return Math.Abs(GetMetricFromResult(r.ValidationMetrics) ??
                        -(GetMetricFromResult(best.Results.First().ValidationMetrics) ?? 0.0)) < epsilon;
                }))
            {
                throw new MachineLearningException(
                    "Results does not match expectation, try other Optimizing Metric instead of `" + _metric + "`");
            }
        }

        var bestModel = best.Estimator.Fit(_trainDataView);
        using (var stream = File.Create(_modelFilePath))
            _mlContext.Model.ConvertToOnnx(bestModel, _trainDataView, stream);

        var train = _mlContext.MulticlassClassification.Evaluate(bestModel.Transform(_trainDataView),topKPredictionCount: _topK);
        var test = _mlContext.MulticlassClassification.Evaluate(bestModel.Transform(_testDataView), topKPredictionCount: _topK);
        // The accuracy string comes from the fold with the highest metric, and its top-K field
        // comes from the training evaluation. The cross-validation value is the fold average,
        // passed through the top-K zero mapping.
        var evaluationResult = new EvaluationResult(
            best.TrainerName,
            GetAccuracyString(best.Results.OrderByDescending(r => GetMetricFromResult(r.ValidationMetrics)).First().ValidationMetrics,
                train.TopKAccuracy),
            best.RuntimeInSeconds,
            GetMetricFromResult(test),
            GetCrossValidationResults(best.Results.Average(r => GetMetricFromResult(r.ValidationMetrics)))
        );
        Logger.Debug(evaluationResult);

        if (IsSingleAlgorithm())
            return [evaluationResult];

        // Rows are sorted by fold-average metric, descending; a null average sorts last. The best
        // row is then prepended and kept by the grouping, as in the other variants.
        return result.RunDetails
            .Select(r =>
            {
                var name = r.TrainerName;
                var accuracy = GetAccuracyString(r.Results.OrderByDescending(n => GetMetricFromResult(n.ValidationMetrics)).First()
                    .ValidationMetrics);
                var time = r.RuntimeInSeconds;
                var metric = GetCrossValidationResults(r.Results.Average(n => GetMetricFromResult(n.ValidationMetrics)));
                return new EvaluationResult(name, accuracy, time, crossValidationResults: metric);
            })
            .OrderByDescending(r => r.CrossValidationResults)
            .Prepend(evaluationResult)
            .GroupBy(e => e.AlgorithmName)
            .Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Reports -1 instead of 0 or null when the metric is top-K accuracy. For example, with
    /// TopKAccuracy and an average of 0, it returns -1. Other values pass through unchanged.
    /// </summary>
    private double? GetCrossValidationResults(double? crossValidationResult)
    {
        if (crossValidationResult.GetValueOrDefault() == 0 && IsTopK)
            return -1;
        return crossValidationResult;
    }

    /// <summary>
    /// Keeps the last "=&gt;"-separated segment that is not "Unknown", then applies TrimEnd with
    /// "Multi" and then "Regression". For "Unknown=&gt;LightGbmMulti" the kept segment is
    /// "LightGbmMulti". If every segment is "Unknown", Last throws.
    /// </summary>
    public static string ExperimentResultTrainerNameToActual(string experimentTrainerName)
    {
        var trim = experimentTrainerName.Split("=>")
            .Last(x => x != "Unknown").TrimEnd("Multi").TrimEnd("Regression");
        return trim;
    }

    /// <summary>
    /// Picks the configured metric from regression metrics. Null metrics give null, and an unlisted
    /// metric throws.
    /// </summary>
    private double? GetMetricFromResult(RegressionMetrics? metrics)
    {
        return Enum.Parse<RegressionMetric>(_metric) switch
        {
            RegressionMetric.RSquared => metrics?.RSquared,
            RegressionMetric.MeanAbsoluteError => metrics?.MeanAbsoluteError,
            RegressionMetric.MeanSquaredError => metrics?.MeanSquaredError,
            RegressionMetric.RootMeanSquaredError => metrics?.RootMeanSquaredError,
            _ => throw new ArgumentOutOfRangeException(nameof(RegressionMetric), @"No such metric")
        };
    }

    /// <summary>
    /// Fields are written in invariant culture as
    /// RSquared;MeanAbsoluteError;MeanSquaredError;RootMeanSquaredError.
    /// </summary>
    private static string? GetAccuracyString(RegressionMetrics? metrics)
    {
        if (metrics == null)
            return null;
        return $"{metrics.RSquared.ToString(CultureInfo.InvariantCulture)};{metrics.MeanAbsoluteError.ToString(CultureInfo.InvariantCulture)};{metrics.MeanSquaredError.ToString(CultureInfo.InvariantCulture)};{metrics.RootMeanSquaredError.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Unlike classification, the test view is passed to Execute as the validation set with label
    /// "LabelFeaturized". As a result, the best run's ValidationMetrics are test metrics, while the
    /// best row's accuracy string comes from a training-set evaluation.
    /// </summary>
    private List<EvaluationResult> RegressionExperiment(CancellationToken cancellationToken)
    {
        Logger.Info("Running quantification experiments");
        
        var experimentSettings = new RegressionExperimentSettings
        {
            MaxExperimentTimeInSeconds = _maxExperimentTimeInSeconds,
            CancellationToken = cancellationToken,
            OptimizingMetric = Enum.Parse<RegressionMetric>(_metric)
        };

        if (IsSingleAlgorithm())
        {
            experimentSettings.Trainers.Clear();
            experimentSettings.Trainers.Add(_method.ToEnum<RegressionTrainer>());
        }

        if (_crossValidateAllExperiments)
            return CrossValidationRegressionExperiment(experimentSettings);
        
        var mlContext = _mlContext.Auto();
        var experiment = mlContext.CreateRegressionExperiment(experimentSettings);
        
        var result = experiment.Execute(_trainDataView, _testDataView, "LabelFeaturized");

        var bestModel = result.BestRun;
        // If no model was produced, it throws with the first run's exception attached; this call
        // needs at least one run detail.
        if (bestModel?.Model == null )
        {
            throw new MachineLearningException("Failed to produce any results", result.RunDetails.First().Exception);
        }
        var trainedModel = bestModel.Model;

        var trainedModelOutput = trainedModel.Transform(_trainDataView);
        var evaluationMetrics = _mlContext.Regression.Evaluate(trainedModelOutput, "LabelFeaturized");

        // Cross-validates the best estimator on training rows shuffled with seed 1, using
        // _numberOfFolds folds.
        var crossValidationResults = _mlContext.Regression.CrossValidate(
            _mlContext.Data.ShuffleRows(_trainDataView, 1),
            bestModel.Estimator,
            (int)_numberOfFolds,
            "LabelFeaturized");
        
        using (var stream = File.Create(_modelFilePath))
            _mlContext.Model.ConvertToOnnx(trainedModel, _trainDataView, stream);

        var evaluationResult = new EvaluationResult(
            bestModel.TrainerName,
            GetAccuracyString(evaluationMetrics),
            bestModel.RuntimeInSeconds,
            GetMetricFromResult(bestModel.ValidationMetrics),
            crossValidationResults.Average(x => GetMetricFromResult(x.Metrics)));
        Logger.Debug(evaluationResult);

        if (IsSingleAlgorithm())
        {
            return [evaluationResult];
        }

        // Runs are sorted by the chosen metric, descending, before projection. The prepended best
        // row then wins the grouping for its trainer.
        return result.RunDetails
            .OrderByDescending(r => GetMetricFromResult(r.ValidationMetrics))
            .Select(r => new EvaluationResult(
                r.TrainerName,
                GetAccuracyString(r.ValidationMetrics),
                r.RuntimeInSeconds))
            .Prepend(evaluationResult)
            .GroupBy(e => e.AlgorithmName)
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// Refits the best cross-validated estimator on all training data, exports it, and measures
    /// AccuracyTest on the test view. Here the accuracy string is taken from the fold with the
    /// lowest metric.
    /// </summary>
    private List<EvaluationResult> CrossValidationRegressionExperiment(RegressionExperimentSettings experimentSettings)
    {
        var experiment = _mlContext.Auto().CreateRegressionExperiment(experimentSettings);
        var result = experiment.Execute(_trainDataView, _numberOfFolds, "LabelFeaturized");
        var model = result.BestRun.Estimator.Fit(_trainDataView);

        using (var stream = File.Create(_modelFilePath))
        {
            _mlContext.Model.ConvertToOnnx(model, _trainDataView, stream);
        }
        var testViewCopy = model.Transform(_testDataView);
        var testMetric = _mlContext.Regression.Evaluate(testViewCopy, "LabelFeaturized");

        var evaluationResult = new EvaluationResult(
            result.BestRun.TrainerName,
            GetAccuracyString(result.BestRun.Results.OrderBy(r => GetMetricFromResult(r.ValidationMetrics))
                .First().ValidationMetrics),
            result.BestRun.RuntimeInSeconds,
            GetMetricFromResult(testMetric),
            result.BestRun.Results.Average(r => GetMetricFromResult(r.ValidationMetrics))
        );
        
        Logger.Debug(evaluationResult);
        // Model picked manually
        if (experimentSettings.Trainers.Count == 1)
        {
            return [evaluationResult];
        }
        
        // Rows keep the order of RunDetails and carry each run's fold-average metric; zero values
        // are not mapped to -1 here.
        return result.RunDetails
            .Select(r =>
            {
                var trainerName = r.TrainerName;
                var accuracy = GetAccuracyString(r.Results.OrderByDescending(n => GetMetricFromResult(n.ValidationMetrics))
                    .First().ValidationMetrics);
                var runtime = r.RuntimeInSeconds;
                var crossValidationResult = r.Results.Average(n => GetMetricFromResult(n.ValidationMetrics));
                return new EvaluationResult(trainerName, accuracy, runtime, crossValidationResults: crossValidationResult);
            })
            .Prepend(evaluationResult)
            .GroupBy(e => e.AlgorithmName)
            .Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Any value other than exactly "Auto" counts as a single chosen trainer.
    /// </summary>
    private bool IsSingleAlgorithm() => _method != "Auto";
    /// <summary>
    /// Compares _metric with the enum member name "TopKAccuracy".
    /// </summary>
    private bool IsTopK => _metric == MulticlassClassificationMetric.TopKAccuracy.ToString();

    /// <summary>
    /// Applies TrimEnd with "Regression", "Multi" and "Ova" in that order, then maps known names to
    /// labels. Unknown names are returned in their trimmed form. "Sdca" and
    /// "StochasticDualCoordinateAscent" get the same label.
    /// </summary>
    private static string PrettyPrintTrainerName(string trainerName)
    {
        var prettyPrint = trainerName
            .TrimEnd("Regression")
            .TrimEnd("Multi")
            .TrimEnd("Ova");

        var displayName = prettyPrint switch
        {
                "AveragedPerceptron" => "Neural Network (AP)",
                "FastForest" => "Random Forest (Fast Forest)",
                "FastTree" => "Decision Tree (Fast Tree)",
                "LightGbm" => "Decision Tree (LGBM)",
                "FastTreeTweedie" => "Decision Tree (Fast Tree Tweedie)",
                "LbfgsLogisticRegression" => "Logistic Regression (L-BFGS)",
                "SgdCalibrated" => "Logistic Regression (SGD)",
                "SymbolicSgdLogisticRegression" => "Logistic Regression (Symbolic SGD)",
                "LbfgsPoisson" => "Poisson Regression (L-BFGS)",
                "LinearSupportVectorMachines" => "Support Vector Machine (Linear)",
                "LinearSvm" => "Support Vector Machine (Linear)",
                "LbfgsMaximumEntropy" => "Maximum Entropy (L-BFGS)",
                "SdcaMaximumEntropy" => "Maximum Entropy (SDCA)",
                "Ols" => "Linear Regression (OLS)",
                "OnlineGradientDescent" => "Linear Regression (SGD)",
                "StochasticDualCoordinateAscent" => "Linear Regression (SDCA)",
                "Sdca" => "Linear Regression (SDCA)",
                _ => prettyPrint
        };
        
        return displayName;
    }

    /// <summary>
    /// The constructor that takes only an inner exception reuses that exception's message.
    /// </summary>
    public class MachineLearningException : Exception
    {
        public MachineLearningException(Exception innerException) : base(innerException.Message, innerException)
        {
        }
        public MachineLearningException(string message) : base(message)
        {
        }
        public MachineLearningException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
