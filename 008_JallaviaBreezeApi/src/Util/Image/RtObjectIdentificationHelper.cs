using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

namespace Jallavia.Breeze.Api.Util.Image;

/// <summary>
/// Finds the connected areas (8-neighbourhood) of non-zero cells in a segmentation matrix.
/// </summary>
public static class RtObjectIdentificationHelper
{
    /// <summary>
    /// Found objects, with the matrix of object labels (per padded cell, 0 = none) they came from.
    /// </summary>
    public class RtIdentifiedObjectList(int[][] idMatrix) : SpatialObjectList
    {
        public int[][] IdMatrix { get; set; } = idMatrix;
    }

    /// <summary>
    /// Labels the areas of the matrix (cells inside the padding; object coordinates are without the
    /// padding). Each area is first shrunk by shrink pixels; areas with fewer than min pixels, or
    /// more than max (when max &gt; 0), are dropped. The objects are added to list when given.
    /// </summary>
    public static RtIdentifiedObjectList IdentifyAreas(SegmentationMatrix matrix, int shrink, int min, int max,
        RtIdentifiedObjectList list = null)
    {
        list ??= new RtIdentifiedObjectList(matrix.IdMatrix);
        list.IdMatrix ??= matrix.IdMatrix;
        var padding = matrix.Padding;
        var rows = matrix.Rows;
        var columns = matrix.Columns;
        var inside = new bool[rows, columns];
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < columns; x++)
                inside[y, x] = matrix.Data[y + padding][x + padding] != 0;

        for (var s = 0; s < shrink; s++)
            inside = Erode(inside);

        for (var y = 0; y < matrix.RowsPadding; y++)
            Array.Clear(matrix.IdMatrix[y], 0, matrix.ColumnsPadding);

        var label = 0;
        var stack = new Stack<(int x, int y)>();
        for (var y = 0; y < rows; y++)
        {
            for (var x = 0; x < columns; x++)
            {
                if (!inside[y, x] || matrix.IdMatrix[y + padding][x + padding] != 0)
                    continue;
                label++;
                var obj = new RtIdentifiedObject(label);
                stack.Push((x, y));
                matrix.IdMatrix[y + padding][x + padding] = label;
                while (stack.Count > 0)
                {
                    var (px, py) = stack.Pop();
                    obj.Add(px, py);
                    for (var ny = py - 1; ny <= py + 1; ny++)
                    {
                        for (var nx = px - 1; nx <= px + 1; nx++)
                        {
                            if (nx < 0 || ny < 0 || nx >= columns || ny >= rows || !inside[ny, nx] ||
                                matrix.IdMatrix[ny + padding][nx + padding] != 0)
                                continue;
                            matrix.IdMatrix[ny + padding][nx + padding] = label;
                            stack.Push((nx, ny));
                        }
                    }
                }

                if (obj.PixelCount < min || (max > 0 && obj.PixelCount > max))
                    continue;
                list.Add(obj);
            }
        }

        return list;
    }

    private static bool[,] Erode(bool[,] inside)
    {
        int rows = inside.GetLength(0), columns = inside.GetLength(1);
        var result = new bool[rows, columns];
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < columns; x++)
                result[y, x] = inside[y, x] && y > 0 && x > 0 && y < rows - 1 && x < columns - 1 &&
                               inside[y - 1, x] && inside[y + 1, x] && inside[y, x - 1] && inside[y, x + 1];
        return result;
    }
}
