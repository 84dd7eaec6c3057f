using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// One line of the prediction pipeline, split by columns into blocks (see BlockLayout). Each block
/// is a FloatMatrix with one row per band and one column per pixel of the block, column-major, so
/// the bands of a pixel lie next to each other.
/// </summary>
public class RtFrame : Frame
{
    private readonly BlockLayout _blockLayout;
    private FloatMatrix[] _matrices;
    private int[] _actualIndex;

    public RtFrame(BlockLayout blockLayout, BandCount rows, LineWidth columns, BandNames bandNames, IFrameReleasePool pool = null)
        : base(rows, columns, bandNames)
    {
        _blockLayout = blockLayout;
        Pool = pool;
        _matrices = new FloatMatrix[blockLayout.GetBlockCount()];
        for (var b = 0; b < _matrices.Length; b++)
            _matrices[b] = new FloatMatrix(rows.Value, blockLayout.GetBlockWidth(b));
    }

    /// <summary>
    /// Splits the matrix (bands x pixels) into blocks.
    /// </summary>
    public RtFrame(FloatMatrix matrix, int blocks = 1, IFrameReleasePool pool = null)
        : this(new BlockLayout(new LineWidth(matrix.Columns), blocks), new BandCount(matrix.Rows),
            new LineWidth(matrix.Columns), BandNames.FromIndex(matrix.Rows), pool)
    {
        for (var c = 0; c < matrix.Columns; c++)
            for (var r = 0; r < matrix.Rows; r++)
                this[r, c] = matrix[r, c];
    }

    /// <summary>
    /// Copies the values of a camera or float frame.
    /// </summary>
    public RtFrame(Frame frame, int blocks)
        : this(new BlockLayout(frame.Columns, blocks), frame.Rows, frame.Columns, frame.BandNames)
    {
        for (var c = 0; c < Columns.Value; c++)
            for (var r = 0; r < Rows.Value; r++)
                this[r, c] = frame[r, c];
    }

    public IFrameReleasePool Pool { get; set; }

    public int Bands => Rows.Value;

    public int Blocks => _matrices.Length;

    public override DataSize DataType => DataSize.Single;

    public IEnumerable<FloatMatrix> FloatMatrices => _matrices;

    public BlockLayout GetBlockLayout() => _blockLayout;

    public FloatMatrix GetFloatMatrix(BlockIndex block) => _matrices[block.Index];

    public FloatMatrix GetFloatMatrix(int block) => _matrices[block];

    public FloatMatrix GetFloatMatrixByIndex(int block) => _matrices[block];

    public override float this[WavelengthIndex w, PixelIndex p]
    {
        get
        {
            var b = _blockLayout.GetBlockIndexFor(p);
            return _matrices[b.Index][w.Index, _blockLayout.GetIndexWithinBlockFor(p, b)];
        }
        set
        {
            var b = _blockLayout.GetBlockIndexFor(p);
            _matrices[b.Index][w.Index, _blockLayout.GetIndexWithinBlockFor(p, b)] = value;
        }
    }

    /// <summary>
    /// The value of a band given by its index before the frame was cut to fewer bands.
    /// </summary>
    public float GetActualFrameValue(WavelengthIndex w, PixelIndex p)
    {
        var index = _actualIndex != null && w.Index < _actualIndex.Length ? _actualIndex[w.Index] : w.Index;
        return this[index, p];
    }

    /// <summary>
    /// For each block, the index into a band-major camera line (band * columns + pixel) of every
    /// value of the block matrix, for the given bands.
    /// </summary>
    public int[][] CreateBlockIndexMap(int[] incIdxArray)
    {
        var map = new int[Blocks][];
        for (var b = 0; b < Blocks; b++)
        {
            var width = _blockLayout.GetBlockWidth(b);
            var offset = _blockLayout.GetColumnOffsetFor(b).Index;
            var blockMap = new int[width * incIdxArray.Length];
            var k = 0;
            for (var p = 0; p < width; p++)
                foreach (var band in incIdxArray)
                    blockMap[k++] = band * Columns.Value + offset + p;
            map[b] = blockMap;
        }
        return map;
    }

    /// <summary>
    /// Copies the given bands of one block into the destination frame's block (its bands in that order).
    /// </summary>
    public void CopySpecificRows(int[] rows, RtFrame destination, int block)
    {
        var from = _matrices[block];
        var to = destination._matrices[block];
        var bands = from.Rows;
        var destinationBands = to.Rows;
        for (var p = 0; p < from.Columns; p++)
        {
            for (var i = 0; i < rows.Length; i++)
                to.Data[p * destinationBands + i] = from.Data[p * bands + rows[i]];
        }
    }

    /// <summary>
    /// Keeps only the given bands (the frame shrinks in place); values of the old bands can still be
    /// read by their old index with GetActualFrameValue.
    /// </summary>
    public void ReduceBands(int[] bands)
    {
        if (bands.Length != Rows.Value)
        {
            for (var b = 0; b < _matrices.Length; b++)
            {
                var from = _matrices[b];
                var to = new FloatMatrix(bands.Length, from.Columns);
                for (var p = 0; p < from.Columns; p++)
                    for (var i = 0; i < bands.Length; i++)
                        to.Data[p * bands.Length + i] = from.Data[p * from.Rows + bands[i]];
                _matrices[b] = to;
            }
            Rows = new BandCount(bands.Length);
        }
        Optimize(bands);
    }

    /// <summary>
    /// Records which original bands the frame's bands are.
    /// </summary>
    public void Optimize(int[] optimizedIncIdxArray)
    {
        var max = optimizedIncIdxArray.Length == 0 ? -1 : optimizedIncIdxArray.Max();
        _actualIndex = new int[max + 1];
        Array.Fill(_actualIndex, -1);
        for (var i = 0; i < optimizedIncIdxArray.Length; i++)
            _actualIndex[optimizedIncIdxArray[i]] = i;
    }

    /// <summary>
    /// Spectral centroid of a pixel: the band positions weighted by the values.
    /// </summary>
    public float Centroid(int x, float[] wavelength)
    {
        double sum = 0, weighted = 0;
        for (var w = 0; w < Rows.Value; w++)
        {
            var v = this[w, x];
            sum += v;
            weighted += v * wavelength[w];
        }
        return sum == 0 ? 0 : (float)(weighted / sum);
    }

    /// <summary>
    /// False when every band of the pixel has the same value.
    /// </summary>
    public bool HasVariance(int x)
    {
        var first = this[0, x];
        for (var w = 1; w < Rows.Value; w++)
        {
            if (this[w, x] != first)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Gives the frame back to its pool; a frame without a pool is left as it is.
    /// </summary>
    public void ReleaseIntoPool()
    {
        Pool?.ReturnFrame(this);
    }

    public virtual void CleanUp()
    {
        foreach (var matrix in _matrices)
            matrix?.CleanUp();
        _matrices = [];
    }

    public override PixelFirstEnumerable IterateByPixel(PixelIndex begin, PixelIndex end)
    {
        throw new NotImplementedException();
    }

    public override WavelengthFirstEnumerable IterateByWavelength(WavelengthSelection wavelengthSelection)
    {
        throw new NotImplementedException();
    }

    public override void WriteToBufferInRowMajorFormat(Array dst, int srcOffset, int dstOffset, int count)
    {
        var target = (float[])dst;
        for (var i = 0; i < count; i++)
        {
            var index = srcOffset + i;
            target[dstOffset + i] = this[index / Columns.Value, index % Columns.Value];
        }
    }
}
