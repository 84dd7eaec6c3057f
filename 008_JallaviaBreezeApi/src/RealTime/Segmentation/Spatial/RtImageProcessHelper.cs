namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// Image filters on RtMatrixFloat; masked cells are neither read nor written.
/// </summary>
public static class RtImageProcessHelper
{
    /// <summary>
    /// Median of the unmasked values in a kernel x kernel window around each cell.
    /// </summary>
    public static void ProcessImageMedianKernel(RtMatrixFloat source, RtMatrixFloat target, int kernel)
    {
        var half = Math.Max(kernel, 1) / 2;
        var window = new List<float>(kernel * kernel);
        for (var i = 0; i < source.N; i++)
        {
            for (var j = 0; j < source.K; j++)
            {
                if (source.Mask[i, j])
                    continue;
                window.Clear();
                for (var a = Math.Max(0, i - half); a <= Math.Min(source.N - 1, i + half); a++)
                    for (var b = Math.Max(0, j - half); b <= Math.Min(source.K - 1, j + half); b++)
                        if (!source.Mask[a, b])
                            window.Add(source[a, b]);
                window.Sort();
                target[i, j] = window[window.Count / 2];
            }
        }
    }

    /// <summary>
    /// Change along the rows: the absolute difference between the mean of the kernel/2 cells below
    /// and the mean of the kernel/2 cells above each cell.
    /// </summary>
    public static void ProcessImageDerivateKernel(RtMatrixFloat source, RtMatrixFloat target, int kernel)
    {
        var half = Math.Max(kernel / 2, 1);
        for (var i = 0; i < source.N; i++)
        {
            for (var j = 0; j < source.K; j++)
            {
                if (source.Mask[i, j])
                    continue;
                double above = 0, below = 0;
                int na = 0, nb = 0;
                for (var d = 1; d <= half; d++)
                {
                    if (i - d >= 0 && !source.Mask[i - d, j])
                    {
                        above += source[i - d, j];
                        na++;
                    }
                    if (i + d < source.N && !source.Mask[i + d, j])
                    {
                        below += source[i + d, j];
                        nb++;
                    }
                }
                target[i, j] = na == 0 || nb == 0 ? 0 : (float)Math.Abs(below / nb - above / na);
            }
        }
    }

    /// <summary>
    /// 1 where the value is above the threshold, otherwise 0.
    /// </summary>
    public static void ProcessThreshold(RtMatrixFloat source, RtMatrixFloat target, double threshold)
    {
        for (var i = 0; i < source.N; i++)
            for (var j = 0; j < source.K; j++)
                if (!source.Mask[i, j])
                    target[i, j] = source[i, j] > threshold ? 1 : 0;
    }

    /// <summary>
    /// Fills the holes of a binary image: unmasked cells not reached from the image border through
    /// cells other than value get value.
    /// </summary>
    public static void FillMatrix(RtMatrixFloat matrix, float value)
    {
        var reached = new bool[matrix.N, matrix.K];
        var stack = new Stack<(int, int)>();
        for (var i = 0; i < matrix.N; i++)
        {
            stack.Push((i, 0));
            stack.Push((i, matrix.K - 1));
        }
        for (var j = 0; j < matrix.K; j++)
        {
            stack.Push((0, j));
            stack.Push((matrix.N - 1, j));
        }
        while (stack.Count > 0)
        {
            var (i, j) = stack.Pop();
            if (i < 0 || j < 0 || i >= matrix.N || j >= matrix.K || reached[i, j])
                continue;
            if (!matrix.Mask[i, j] && matrix[i, j] == value)
                continue;
            reached[i, j] = true;
            stack.Push((i + 1, j));
            stack.Push((i - 1, j));
            stack.Push((i, j + 1));
            stack.Push((i, j - 1));
        }
        for (var i = 0; i < matrix.N; i++)
            for (var j = 0; j < matrix.K; j++)
                if (!reached[i, j] && !matrix.Mask[i, j])
                    matrix[i, j] = value;
    }
}
