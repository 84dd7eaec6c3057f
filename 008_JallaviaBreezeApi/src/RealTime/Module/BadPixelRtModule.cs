using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using static Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper;
using Jallavia.Breeze.Api.RealTime.Frames;

namespace Jallavia.Breeze.Api.RealTime.Module;

/// <summary>
/// Repairs bad pixels per block after converting their global x positions to block-local ones.
/// </summary>
public sealed class BadPixelRtModule : IRtModule
{
  
  private readonly int[] _blockOffsets;
  private BadPixels[] _badPixelsPerBlock; // only create when BadPixels is provided

  /// <summary>
  /// The bad pixel is only applied to the specific block
  /// </summary>
  public BadPixelRtModule(BadPixels badPixels, int[] blockOffsets) : this(blockOffsets)
  {
    SetBadPixels(badPixels);
  }

  public BadPixelRtModule(LineWidth width, int blocks) : this(new BlockLayout(width, blocks).Offsets) { }

  public BadPixelRtModule(int[] blockOffsets)
  {
    _blockOffsets = blockOffsets ?? throw new ArgumentNullException(nameof(blockOffsets));
  }

  public void SetBadPixels(BadPixels badPixels)
  {
    // When bad pixels are not applied the per-block list is dropped, and Apply does nothing.
    if (!badPixels.IsApply())
    {
      _badPixelsPerBlock = null;
      return;
    }
    List<BadPixel>[] badPixelArray = new List<BadPixel>[_blockOffsets.Length];
    for (int i = 0; i < badPixelArray.Length;i++)
    {
      badPixelArray[i] = new List<BadPixel>();
    }
    foreach (BadPixel badPixel in badPixels)
    {
      // Pixels left of the first block are silently skipped.
      int blockIndex = FindBlockIndex(badPixel.X);
      if (blockIndex >= 0)
      {
        int blockOffsetX = _blockOffsets[blockIndex];
        // For example, with offsets [0, 512], global x 600 becomes block 1, local x 88.
        int localX = badPixel.X - blockOffsetX;
        badPixelArray[blockIndex].Add(new BadPixel {X = localX, Y = badPixel.Y, YUp = badPixel.YUp, YDown = badPixel.YDown, XLeft = badPixel.XLeft, XRight = badPixel.XRight});
      }
    }
    _badPixelsPerBlock = new BadPixels[badPixelArray.Length];
    for (int bx = 0; bx < badPixelArray.Length; bx++)
    {
      _badPixelsPerBlock[bx] = new BadPixels(badPixelArray[bx], true);
    }
  }

  
  public void Apply(FloatMatrix m, int block)
  {
    if (_badPixelsPerBlock == null)
    {
      return;
    }

    _badPixelsPerBlock[block].Apply(m);
  }

  // Returns the block index whose [offset, next offset) contains globalX; the last block takes all x from its offset.
  // Returns -1 if globalX lies before the first block.
  private int FindBlockIndex(int globalX)
  {
    int lo = 0, hi = _blockOffsets.Length - 1;
    // An empty offsets array throws here; at least one offset is required.
    if (globalX < _blockOffsets[0]) return -1;
    // This early return keeps mid + 1 in range during the search below.
    if (globalX >= _blockOffsets[hi]) return hi;
    // Binary search for the last offset <= globalX
    while (lo <= hi)
    {
      int mid = (lo + hi) >>> 1;
      int start = _blockOffsets[mid];
      int end = _blockOffsets[mid + 1];
      if (globalX < start)
      {
        hi = mid - 1;
      }
      else if (globalX >= end)
      {
        lo = mid + 1; // pixel is `end` which belongs to next block
      }
      else
      {
        return mid;     // start <= globalX < end → found
      }
    }
    return -1;
  }

  public void CleanUp(){
      
  }
}
