// Stand-in for the Microsoft.ML.AutoML experiment settings and result types (not served on NuGet).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Microsoft.ML.AutoML;

public enum MulticlassClassificationMetric
{
    MicroAccuracy,
    MacroAccuracy,
    LogLoss,
    LogLossReduction,
    TopKAccuracy
}

public enum RegressionMetric
{
    MeanAbsoluteError,
    MeanSquaredError,
    RootMeanSquaredError,
    RSquared
}

/// <summary>Multiclass trainers of ML.NET that the search may use ("Ova": a binary trainer one versus all).</summary>
public enum MulticlassClassificationTrainer
{
    AveragedPerceptronOva,
    FastForestOva,
    FastTreeOva,
    LightGbm,
    LinearSupportVectorMachinesOva,
    LbfgsMaximumEntropy,
    LbfgsLogisticRegressionOva,
    SdcaMaximumEntropy,
    SgdCalibratedOva
}

/// <summary>Regression trainers of ML.NET that the search may use.</summary>
public enum RegressionTrainer
{
    FastForest,
    FastTree,
    FastTreeTweedie,
    LightGbm,
    OnlineGradientDescent,
    LbfgsPoissonRegression,
    StochasticDualCoordinateAscent
}

public abstract class ExperimentSettings
{
    /// <summary>No further trainer is started once this time has passed (the first always runs).</summary>
    public uint MaxExperimentTimeInSeconds { get; set; } = 86400;
    public CancellationToken CancellationToken { get; set; }
}

public class MulticlassExperimentSettings : ExperimentSettings
{
    public MulticlassClassificationMetric OptimizingMetric { get; set; } = MulticlassClassificationMetric.MicroAccuracy;
    public ICollection<MulticlassClassificationTrainer> Trainers { get; } =
        Enum.GetValues<MulticlassClassificationTrainer>().ToList();
}

public class RegressionExperimentSettings : ExperimentSettings
{
    public RegressionMetric OptimizingMetric { get; set; } = RegressionMetric.RSquared;
    public ICollection<RegressionTrainer> Trainers { get; } = Enum.GetValues<RegressionTrainer>().ToList();
}

/// <summary>One trainer's run on a train/validation split.</summary>
public class RunDetail<TMetrics>
{
    public string TrainerName { get; internal init; }
    public double RuntimeInSeconds { get; internal init; }
    public IEstimator<ITransformer> Estimator { get; internal init; }
    /// <summary>Null where the run failed (see <see cref="Exception"/>).</summary>
    public ITransformer Model { get; internal init; }
    public TMetrics ValidationMetrics { get; internal init; }
    public Exception Exception { get; internal init; }
}

/// <summary>One fold of a cross-validated run.</summary>
public class TrainResult<TMetrics>
{
    public ITransformer Model { get; internal init; }
    public TMetrics ValidationMetrics { get; internal init; }
}

/// <summary>One trainer's cross-validated run.</summary>
public class CrossValidationRunDetail<TMetrics>
{
    public string TrainerName { get; internal init; }
    public double RuntimeInSeconds { get; internal init; }
    public IEstimator<ITransformer> Estimator { get; internal init; }
    public IEnumerable<TrainResult<TMetrics>> Results { get; internal init; }
    internal Exception Exception { get; init; }
}

public class ExperimentResult<TMetrics>
{
    public IEnumerable<RunDetail<TMetrics>> RunDetails { get; internal init; }
    /// <summary>Best successful run by the optimizing metric; null when none succeeded.</summary>
    public RunDetail<TMetrics> BestRun { get; internal init; }
}

public class CrossValidationExperimentResult<TMetrics>
{
    public IEnumerable<CrossValidationRunDetail<TMetrics>> RunDetails { get; internal init; }
    public CrossValidationRunDetail<TMetrics> BestRun { get; internal init; }
}
