/*
 * Splits a line of pixel columns into nearly equal contiguous blocks and maps between a column,
 * its block and its position within that block. The constructor precomputes each block's width and
 * offset plus a per-column block table, so every later lookup is one array index.
 */
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Frames;

public class BlockLayout
{
  private readonly int[] _columnOffsets;
  private readonly int[] _blockWidths;
  private readonly int[] _blocks;
  private readonly int _nBlocks;

  public ReadOnlySpan<int> ColumnOffsets => _columnOffsets.AsSpan(0, _columnOffsets.Length);

  /// <summary>
  /// Blocks whose index is below the remainder get one extra column. For example, 10 columns in 3
  /// blocks give widths 4, 3, 3, offsets 0, 4, 7 and a block table of 0,0,0,0,1,1,1,2,2,2.
  /// </summary>
  public BlockLayout(LineWidth lineWidth, int nBlocks = 1)
  {
    _nBlocks = nBlocks;
    if (nBlocks > lineWidth.Value)
    {
      throw new ArgumentException($"blocks cannot be more than columns: blocks = {nBlocks}, columns = {lineWidth.Value}");
    }

    var blockWidth = lineWidth.Value / nBlocks;
    var remainder  = lineWidth.Value % nBlocks;

    _blockWidths = new int[_nBlocks];
    _columnOffsets = new int[nBlocks];
    _blocks = new int[lineWidth.Value];
    var columnOffset = 0;
    for (var i = 0; i < _nBlocks; ++i)
    {
      var width = blockWidth + (i < remainder ? 1 : 0);
      _blockWidths[i] = width;
      _columnOffsets[i] = columnOffset;
      Array.Fill(_blocks, i, columnOffset, width);
      columnOffset += width;
    }
  }

  public BlockIndex GetBlockIndexFor(PixelIndex p)
  {
    return _blocks[p.Index];
  }

  public PixelIndex GetColumnOffsetFor(BlockIndex b)
  {
    return _columnOffsets[b.Index];
  }

  public int GetBlockWidth(BlockIndex b)
  {
    return _blockWidths[b.Index];
  }

  public int GetIndexWithinBlockFor(PixelIndex p)
  {
    // In that example, pixel 5 lies in block 1, whose offset is 4, so its index within the block
    // is 1.
    return p.Index - GetColumnOffsetFor(GetBlockIndexFor(p)).Index;
  }

  public int GetIndexWithinBlockFor(PixelIndex p, BlockIndex b)
  {
    return p.Index - GetColumnOffsetFor(b).Index;
  }

  /// <returns>The number of blocks.</returns>
  public int GetBlockCount()
  {
    return _nBlocks;
  }

  /// <summary>
  /// The first block is never narrower than any other, because the extra columns go to the lowest
  /// block indices.
  /// </summary>
  public int MaxBlockSizeInColumns => _blockWidths[0];
  public int[] Blocks              => _blocks;

  public int MaxColumnSize => _blockWidths.Max();

  public int[] Offsets => _columnOffsets;
}
