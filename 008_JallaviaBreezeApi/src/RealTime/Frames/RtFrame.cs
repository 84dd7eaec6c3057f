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

    /// <summary>
    /// The values band by band: Bands[w][p] is band w of pixel p.
    /// </summary>
    public BandView Bands => new(this);

    public int Blocks => _matrices.Length;

    public override DataSize DataType => DataSize.Single;

    public IReadOnlyList<FloatMatrix> FloatMatrices => _matrices;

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
    /// value of the block matrix, for the given bands (null = all bands).
    /// </summary>
    public int[][] CreateBlockIndexMap(int[] incIdxArray)
    {
        incIdxArray ??= Enumerable.Range(0, Rows.Value).ToArray();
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
    /// Copies one block's values into the destination frame's block. The indices hold one entry per
    /// destination value of the whole block, column by column, as RtModelModuleHolder.UpdateIncIdxBlock
    /// builds them.
    /// </summary>
    public void CopySpecificRows(int[] rows, RtFrame destination, int block)
    {
        var from = _matrices[block].Data;
        var to = destination._matrices[block].Data;
        for (var i = 0; i < rows.Length; i++)
            to[i] = from[rows[i]];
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

    private ref float ValueRef(int w, int p)
    {
        var b = _blockLayout.GetBlockIndexFor(p);
        var matrix = _matrices[b.Index];
        return ref matrix.Data[_blockLayout.GetIndexWithinBlockFor(p, b) * matrix.Rows + w];
    }

    public override PixelFirstEnumerable IterateByPixel(PixelIndex begin, PixelIndex end)
    {
        return new PixelEnumerable(this, begin.Index, end.Index, AllWavelengths());
    }

    public override WavelengthFirstEnumerable IterateByWavelength(WavelengthSelection wavelengthSelection)
    {
        return new WavelengthEnumerable(this, wavelengthSelection, 0, Columns.Value);
    }

    private sealed class PixelEnumerable(RtFrame frame, int begin, int end, WavelengthSelection selection) : PixelFirstEnumerable
    {
        public override PixelFirstEnumerator GetEnumerator() => new Enumerator(frame, begin, end, selection);

        public override PixelFirstEnumerable SelectWavelengths(WavelengthSelection wavelengthSelection) =>
            new PixelEnumerable(frame, begin, end, wavelengthSelection);

        private sealed class Enumerator(RtFrame frame, int begin, int end, WavelengthSelection selection) : PixelFirstEnumerator
        {
            private int _p = begin - 1;

            public override WavelengthsForPixelEnumerable Current => new Wavelengths(frame, _p, selection);

            public override bool MoveNext() => ++_p < end;
        }
    }

    private sealed class Wavelengths(RtFrame frame, int p, WavelengthSelection selection) : WavelengthsForPixelEnumerable
    {
        public override WavelengthsForPixelEnumerator GetEnumerator() => new Enumerator(frame, p, selection);

        private sealed class Enumerator(RtFrame frame, int p, WavelengthSelection selection) : WavelengthsForPixelEnumerator
        {
            private int _i = -1;

            public override ref float Current => ref frame.ValueRef(selection.Wavelengths[_i].Index, p);

            public override bool MoveNext() => ++_i < selection.Wavelengths.Length;
        }
    }

    private sealed class WavelengthEnumerable(RtFrame frame, WavelengthSelection selection, int begin, int end) : WavelengthFirstEnumerable
    {
        public override WavelengthFirstEnumerator GetEnumerator() => new Enumerator(frame, selection, begin, end);

        public override WavelengthFirstEnumerable SelectPixelRange(PixelIndex from, PixelIndex to) =>
            new WavelengthEnumerable(frame, selection, from.Index, to.Index);

        private sealed class Enumerator(RtFrame frame, WavelengthSelection selection, int begin, int end) : WavelengthFirstEnumerator
        {
            private int _i = -1;

            public override PixelsForWavelengthEnumerable Current => new Pixels(frame, selection.Wavelengths[_i].Index, begin, end);

            public override bool MoveNext() => ++_i < selection.Wavelengths.Length;
        }
    }

    private sealed class Pixels(RtFrame frame, int w, int begin, int end) : PixelsForWavelengthEnumerable
    {
        public override PixelsForWavelengthEnumerator GetEnumerator() => new Enumerator(frame, w, begin, end);

        private sealed class Enumerator(RtFrame frame, int w, int begin, int end) : PixelsForWavelengthEnumerator
        {
            private int _p = begin - 1;

            public override ref float Current => ref frame.ValueRef(w, _p);

            public override bool MoveNext() => ++_p < end;
        }
    }

    /// <summary>
    /// Writes the values band by band (w * Columns + p) as floats; offsets and count are in bytes.
    /// </summary>
    public override void WriteToBufferInRowMajorFormat(Array dst, int srcOffset, int dstOffset, int count)
    {
        var rowMajor = new float[FrameSize];
        for (var w = 0; w < Rows.Value; w++)
            for (var p = 0; p < Columns.Value; p++)
                rowMajor[w * Columns.Value + p] = this[w, p];
        Buffer.BlockCopy(rowMajor, srcOffset, dst, dstOffset, count);
    }

    public readonly struct BandView(RtFrame frame)
    {
        public int Count => frame.Rows.Value;

        public BandRow this[int w] => new(frame, w);
    }

    public readonly struct BandRow(RtFrame frame, int w)
    {
        public float this[int p] => frame[w, p];
    }
}
