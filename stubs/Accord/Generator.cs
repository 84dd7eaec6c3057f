// Stand-in for Accord.Math.Random.Generator (Accord.NET is not served on NuGet): the framework-wide
// random source whose seed the clustering classes fix so that repeated runs give the same clusters.
namespace Accord.Math.Random;

public static class Generator
{
    private static readonly object Lock = new();
    private static int? _seed;
    private static System.Random _random = new();

    /// <summary>Setting a seed restarts the shared sequence; null gives a time-seeded one.</summary>
    public static int? Seed
    {
        get => _seed;
        set
        {
            lock (Lock)
            {
                _seed = value;
                _random = value.HasValue ? new System.Random(value.Value) : new System.Random();
            }
        }
    }

    /// <summary>A new random source drawn from the shared sequence (one per learning run).</summary>
    internal static System.Random Create()
    {
        lock (Lock)
            return new System.Random(_random.Next());
    }
}
