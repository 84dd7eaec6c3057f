/*
 * Holds padded integer grids for one segmentation: Data carries the mask values and IdMatrix
 * serves as a second grid of the same size. Smooth uses IdMatrix as scratch and then swaps the
 * two. CheckInside zeroes Data wherever another matrix's mask is zero. Arrays only grow on resize
 * and are reused otherwise, so Clear must follow any size change. LazyPixelData creates pixel
 * cubes on first access, and Dispose or CleanUp drops all arrays, after which the grid methods
 * cannot be used.
 */
using System.Runtime.CompilerServices;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public class SegmentationMatrix : IDisposable
{
    /// <summary>
    /// Rows plus twice Padding; for example, 100 rows with padding 1 gives 102.
    /// </summary>
    public int RowsPadding;
    public int ColumnsPadding;
    public int[][] Data;
    public int[][] IdMatrix;
    public LazyPixelData PixelData;
    private readonly int _cameraId;
    private readonly string _id;
    private bool _disposed = false;

    public int Padding, Rows, Columns;

    public SegmentationMatrix(int cameraId, string segId, int maxRows, int maxColumns, int padding = 1)
    {
        _cameraId = cameraId;
        _id = segId;
        Padding = padding;
        SetSize(maxRows, maxColumns);
    }

    private void SetSize(int rows, int columns)
    {
        Rows = rows;
        Columns = columns;
        RowsPadding = rows + Padding * 2;
        ColumnsPadding = columns + Padding * 2;
        // Reallocates only when the padded size exceeds the current arrays. Shrinking from 100x100
        // to 50x50 keeps the 102x102 arrays, and RowsPadding becomes 52. PixelData is also
        // replaced only here.
        if (Data == null || RowsPadding > Data.Length || ColumnsPadding > Data[0].Length)
        {
            Data = RectangularArrays.ReturnRectangularIntArray(RowsPadding, ColumnsPadding);
            IdMatrix = RectangularArrays.ReturnRectangularIntArray(RowsPadding, ColumnsPadding);
            PixelData = new LazyPixelData(rows, columns);
        }
    }

    public void Resize(int rows, int columns)
    {
        SetSize(rows, columns);
        // Reused arrays keep old values, so they are zeroed; only the current RowsPadding x
        // ColumnsPadding region is cleared.
        Clear();
    }

    public SamplePool.IdentifiedObjectPool GetPool() => SamplePool.Instance(_cameraId).Get(_id);

    public void Clear()
    {
        for (int y = 0; y < RowsPadding; y++)
        {
            Array.Clear(Data[y], 0, ColumnsPadding);
            Array.Clear(IdMatrix[y], 0, ColumnsPadding);
        }
    }

    /// <summary>
    /// Builds a matrix sized from data, with the column count taken from the first row, and copies
    /// each row into the interior past the padding border. The camera id is 0.
    /// </summary>
    public static SegmentationMatrix CreateFromData(int[][] data, string segId = "", int padding = 1)
    {
        ArgumentNullException.ThrowIfNull(data);
        int rows = data.Length;
        int columns = data[0].Length;
        var matrix = new SegmentationMatrix(0, segId, rows, columns, padding);
        for (int y = 0; y < rows; y++)
        {
            int[] src = data[y];
            int[] dst = matrix.Data[y + padding];
            // Buffer.BlockCopy counts bytes, so offsets and lengths are multiplied by 4, the size
            // of an int; with padding 1 each row lands at Data[y+1][1].
            Buffer.BlockCopy(src, 0, dst, padding * 4, src.Length * 4);
        }
        return matrix;
    }

    public void PrintMatrix()
    {
        for (int y = 0; y < RowsPadding; y++)
        {
            for (int x = 0; x < ColumnsPadding; x++)
            {
                Console.Write(RtDataFormat.ToString(Data[y][x], 4) ?? "");
            }
            Console.WriteLine("");
        }
        Console.WriteLine("");
    }

    /// <summary>
    /// Majority filter over a (2*size+1)-square window. An interior cell becomes 1 when more than
    /// half of its window is positive, and 0 otherwise. Cells within size+Padding of the edge are
    /// never set. For example, size 1 gives a 9-cell window and triangular = 4, so at least 5
    /// positive cells are needed. Cells not set keep what IdMatrix held, which is zero after Clear
    /// or a previous Smooth.
    /// </summary>
    public void Smooth(int size)
    {
        if (size <= 0)
        {
            return;
        }
        int limit = size + Padding;
        int numRows = RowsPadding - limit;
        int numColumns = ColumnsPadding - limit;
        int triangular = (size * 2 + 1) * (size * 2 + 1) / 2;
        for (int i = limit; i < numRows; i++)
        {
            int[] idRow = IdMatrix[i];
            for (int j = limit; j < numColumns; j++)
            {
                int num = 0;
                // Once the threshold is passed, counted ends both loops early, because the
                // remaining cells cannot change the result.
                bool counted = false;
                for (int y = -size; y <= size && counted == false; y++)
                {
                    int[] dataRow = Data[i + y];
                    for (int x = -size; x <= size; x++)
                    {
                        if (dataRow[(j + x)] > 0)
                        {
                            if (++num > triangular)
                            {
                                counted = true;
                                break;
                            }
                        }
                    }
                }
                if (counted)
                {
                    idRow[j] = 1;
                }
            }
        }
        /* Maintain Data */
        (IdMatrix, Data) = (Data, IdMatrix);
        ClearIdMatrix();
    }

    private void ClearIdMatrix()
    {
        for (int y = 0; y < RowsPadding; y++)
        {
            Array.Clear(IdMatrix[y], 0, ColumnsPadding);
        }
    }

    /// <summary>
    /// Keeps all values of this.Data that are non-zero in the passed segmentation mask, else sets to 0.
    /// </summary>
    /// <param name="segmentationMatrix"></param>
    /// <param name="xMin"></param>
    /// <param name="yMin"></param>
    public void CheckInside(SegmentationMatrix segmentationMatrix, int xMin, int yMin)
    {
        int[][] segData = segmentationMatrix.Data;
        // Each iteration reads and writes only its own Data row, so rows can run in parallel
        // without shared writes.
        Parallel.For(0, RowsPadding, y =>
        {
            int[] a = Data[y];
            // yMin and xMin shift this matrix's coordinates into the mask's; rows that fall
            // outside the mask are cleared entirely.
            int rowIndex = y + yMin;

            /* Row is entirely outside vertical bounds */
            if (rowIndex < 0 || rowIndex >= segData.Length)
            {
                Array.Clear(a, 0, ColumnsPadding);
                return;
            }

            int[] b = segData[rowIndex];

            /* Compute valid horizontal range */
            int xStart = Math.Max(0, -xMin);
            // For example, with ColumnsPadding 10, mask row length 8 and xMin 3, xEnd = min(10, 5)
            // = 5, so columns 5 to 9 are cleared; with xMin -2, xStart = 2, so columns 0 and 1 are
            // cleared.
            int xEnd = Math.Min(ColumnsPadding, b.Length - xMin);

            /* Clear left padding */
            if (xStart > 0)
            {
                Array.Clear(a, 0, xStart);
            }

            /* Check inside bounds */
            for (int x = xStart; x < xEnd; x++)
            {
                if (b[x + xMin] == 0)
                {
                    a[x] = 0;
                }
            }

            /* Clear right padding */
            int rightOverflow = ColumnsPadding - xEnd;
            if (rightOverflow > 0)
            {
                Array.Clear(a, xEnd, rightOverflow);
            }
        });
    }


    public void CleanUp()
    {
        // After this, Data and IdMatrix are null, so Clear, Smooth or CheckInside would throw
        // NullReferenceException.
        Data = null;
        IdMatrix = null;
        PixelData?.CleanUp();
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls do nothing after the first.
        if (!_disposed)
        {
            if (disposing)
            {
                // Dispose managed state (managed objects).
                CleanUp();
            }
            _disposed = true;
        }
    }

    /// <summary>
    /// Row-major flat array of pixel cubes, created on first read through the indexer.
    /// </summary>
    public class LazyPixelData
    {
        private readonly int _rows;
        private readonly int _columns;
        private RtPixelCube[] _matrix;

        public LazyPixelData(int rows, int columns)
        {
            _rows = rows;
            _columns = columns;
            _matrix = new RtPixelCube[_rows * _columns];
        }

        public int Rows => _rows;
        public int Columns => _columns;

        public RtPixelCube this[int row, int column]
        {
            get => GetOrCreate(row, column);
            set
            {
                int index = GetIndex(row, column);
                _matrix[index] = value;
            }
        }

        private RtPixelCube GetOrCreate(int row, int column)
        {
            int index = GetIndex(row, column);
            // The cube is constructed with column first and row second.
            _matrix[index] ??= new RtPixelCube(column, row);
            return _matrix[index];
        }

        public void CleanUp()
        {
            if (_matrix == null)
            {
                return;
            }
            Array.Clear(_matrix, 0, _matrix.Length);
            _matrix = null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetIndex(int row, int column) => row * _columns + column;
    }
}
