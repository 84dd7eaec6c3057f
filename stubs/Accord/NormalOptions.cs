// Stand-in for Accord.Statistics.Distributions.Fitting.NormalOptions (Accord.NET is not served on NuGet):
// fitting options of the normal components of a Gaussian mixture.
namespace Accord.Statistics.Distributions.Fitting;

public class NormalOptions
{
    /// <summary>All components share one pooled covariance matrix.</summary>
    public bool Shared { get; set; }

    /// <summary>Added to the covariance diagonal so that it stays positive definite.</summary>
    internal const double Regularization = 1e-6;
}
