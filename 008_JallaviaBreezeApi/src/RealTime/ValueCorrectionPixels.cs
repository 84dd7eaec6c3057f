/*
 * Builds the index data used for value correction: for each block, a list of the pixel indices
 * whose value is positive, and for each pixel, its neighbours along the row axis. Initiate sizes
 * one ValueCorrectionBlockInfo per block and fills Neighbours using column-major indices, col *
 * rows + row. AddFromFrame then refills each block's list from a frame and records the count in
 * ResetIndex, so Reset can drop any points added after that.
 */
using System;
using System.Text.Json.Serialization.Metadata;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime;

public class ValueCorrectionPixels
{
	/// <summary>
	/// Indexed as col * rows + row and sized from the layout's MaxColumnSize, the widest block.
	/// </summary>
	public int[][]? Neighbours;
	private ValueCorrectionBlockInfo[] _block;
	private int[]? _incIdxArray;
	public readonly bool ApplyValueCorrection;

	/// <summary>
	/// Calls Initiate with no include array, so AddFromFrame checks every row.
	/// </summary>
	public ValueCorrectionPixels(RtFrame frame, bool applyValueCorrection = true)
	{
		ApplyValueCorrection = applyValueCorrection;
		Initiate(frame, null);
	}
	/// <summary>
	/// Can be called again to rebuild all blocks and Neighbours for a new frame shape or a new
	/// include array.
	/// </summary>
	public void Initiate(RtFrame frame, int[]? incIdxArray)
	{
		_incIdxArray = incIdxArray;
		var size = frame.GetBlockLayout().GetBlockCount();
		_block = new ValueCorrectionBlockInfo[size];

		for (var block = 0; block < frame.GetBlockLayout().GetBlockCount(); block++)
		{
			_block[block] = new ValueCorrectionBlockInfo(frame.Rows.Value, frame.GetFloatMatrix((BlockIndex)block).Columns);
		}

		var rows = frame.Rows.Value;
		var cols = frame.GetBlockLayout().MaxColumnSize;
		Neighbours = new int[rows * cols][];
		for (var col = 0; col < cols; col++)
		{
			for (var row = 0; row < rows; row++)
			{
				// Interior rows have two neighbours, the rows above and below in the same column.
				// Edge rows have only their single inner neighbour. With rows = 1 (a single band,
				// such as three RGB bands clamped to one) a pixel has none.
				if (row > 0 && row < rows - 1)
				{
					var tmp3 = new int[2];
					// With rows = 4, the pixel at col 2, row 1 has index 9 and neighbours 8 and
					// 10.
					tmp3[0] = col * rows + row - 1;
					tmp3[1] = col * rows + row + 1;
					Neighbours[col * rows + row] = tmp3;
				}
				else if (row > 0)
				{
					var tmp1 = new int[1];
					tmp1[0] = col * rows + row - 1; // Add left
					Neighbours[col * rows + row] = tmp1;
				}
				else if (rows > 1)
				{
					var tmp2 = new int[1];
					tmp2[0] = col * rows + row + 1; // Add right!
					Neighbours[col * rows + row] = tmp2;
				}
				else
				{
					Neighbours[col * rows + row] = [];
				}
			}
		}
	}
	
	public ValueCorrectionBlockInfo Block(int block)
	{
		return _block[block];
	}
	
	/// <summary>
	/// Each block's Index restarts at 0, so the previous frame's points are overwritten. Only
	/// values above zero are recorded. With an include array, the recorded row is the position y
	/// within that array. For example, if _incIdxArray = {5, 7} and row 7 of column 0 is positive,
	/// the recorded point is y = 1.
	/// </summary>
	public void AddFromFrame(RtFrame rtFrame)
	{
		for (var block = 0; block < rtFrame.GetBlockLayout().GetBlockCount(); block++)
		{
			var info = _block[block];
			info.Index = 0;
			var measData = rtFrame.GetFloatMatrix((BlockIndex)block);

			for (var j = 0; j < measData.Columns; j++)
			{
				if (_incIdxArray != null)
				{
					for (var y = 0; y < _incIdxArray.Length; y++)
					{
						if (measData.Get(_incIdxArray[y], j) > 0)
						{
							info.Add(y, j);
						}
					}
				}
				else
				{
					for (var y = 0; y < measData.Rows; y++)
					{
						if (measData.Get(y, j) > 0)
						{
							info.Add(y, j);
						}
					}
				}
			}

			info.ResetIndex = info.Index;
		}
	}

	public record ValueCorrectionBlockInfo(int Rows, int Columns)
	{
		public int Index;
		public int ResetIndex;
		/// <summary>
		/// Room for twice the block's pixel count. Add does not check bounds, so an overrun throws
		/// IndexOutOfRangeException.
		/// </summary>
		public int[] PointIndex = new int[Rows * Columns * 2];
		
		public void Add(int i)
		{
			PointIndex[Index] = i;
			Index++;
		}

		public void Add(int w, int p)
		{
			// Column-major: with Rows = 10, w = 3 and p = 2, the stored index is 23.
			Add((p * Rows) + w);
		}

		public void Reset()
		{
			Index = ResetIndex;
		}
	}
}
