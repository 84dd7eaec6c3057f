namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// A float image of N rows and K columns with a mask: masked cells (true) hold no data and are left
/// out by the image filters. A new matrix is fully masked until values are set.
/// </summary>
public class RtMatrixFloat
{
    private readonly float[,] _values;

    public RtMatrixFloat(int n, int k) : this(n, k, CreateMask(n, k))
    {
    }

    public RtMatrixFloat(int n, int k, bool[,] mask)
    {
        N = n;
        K = k;
        Mask = mask;
        _values = new float[n, k];
    }

    public int N { get; }

    public int K { get; }

    public bool[,] Mask { get; }

    public float this[int i, int j]
    {
        get => _values[i, j];
        set => _values[i, j] = value;
    }

    /// <summary>
    /// Sets a value and whether the cell is masked.
    /// </summary>
    public void SetValue(int i, int j, float value, bool masked)
    {
        _values[i, j] = value;
        Mask[i, j] = masked;
    }

    private static bool[,] CreateMask(int n, int k)
    {
        var mask = new bool[n, k];
        for (var i = 0; i < n; i++)
            for (var j = 0; j < k; j++)
                mask[i, j] = true;
        return mask;
    }
}
