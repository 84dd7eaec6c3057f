/*
 * Finds pixels with too many saturated bands and zeroes them. CheckSaturated counts, per column,
 * the values at or above the pixel limit into blockInfo.Saturated. Apply(FloatMatrix, BlockInfo)
 * must run after it on the same block. It clears each column whose count reaches _maxSaturated and
 * counts those columns.
 */
using System;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class SaturationRtModule : IRtModule
{
	public readonly int _maxSaturated;
	private readonly float _maxPixelValue;

	public SaturationRtModule(MaxSignal maxSignal, int maxSaturated = 0)
	{
		var validMaxSignal = MaxSignal.Valid(maxSignal);
		// An invalid MaxSignal sets _maxSaturated to 0, which turns both steps off; the pixel
		// limit is never below 1000.
		_maxSaturated = validMaxSignal ? maxSaturated : 0;
		_maxPixelValue = Math.Max(1000f, validMaxSignal ? maxSignal.MaxPixelValue : 0f);
	}

	public void CheckSaturated(FloatMatrix xMatrix, BlockInfo blockInfo)
	{
		if (_maxSaturated <= 0)
		{
			return;
		}

		// The array is reused after its first allocation, so it must be at least as long as any
		// later block's column count.
		if (blockInfo.Saturated == null)
			blockInfo.Saturated = new int[xMatrix.Columns];
		else
			Array.Fill(blockInfo.Saturated, 0);
		blockInfo.NumberSaturatedPixelsInBlock = 0;
		var rows = xMatrix.Rows;
		var cols = xMatrix.Columns;
		var saturatedSet = blockInfo.Saturated;
		var maxPixelValue = _maxPixelValue;
		unsafe
		{
			fixed (float* xMatrixDataPtr = xMatrix.Data)
			{
				var start = xMatrixDataPtr;
				for (var col = 0; col < cols; col++)
				{
					int saturatedCount = 0;
					for (var row = 0; row < rows; row++)
					{
						if (start[row] >= maxPixelValue)
						{
							saturatedCount++;
						}
					}

					saturatedSet[col] = saturatedCount;
					// Each column is rows contiguous floats, so the pointer steps by rows.
					start += rows;
				}
			}
		}
	}

	public void Apply(FloatMatrix xMatrix, int block)
	{
	}

	public void Apply(FloatMatrix xMatrix, BlockInfo blockInfo)
	{
		if (_maxSaturated <= 0)
			return;

		int[] saturatedList = blockInfo.Saturated;
		var numSaturated = saturatedList.Length;
		var nrows = xMatrix.Rows;
		float[] xMatrixData = xMatrix.Data;
		for (int i = 0; i < numSaturated; i++)
		{
			// With _maxSaturated 3, a column holding 3 values at or above the limit becomes all
			// zeros.
			if (saturatedList[i] >= _maxSaturated)
			{
				blockInfo.NumberSaturatedPixelsInBlock++;
				Array.Clear(xMatrixData, i * nrows, nrows);
			}
		}
	}

	public override string ToString() => "Saturation";

	public void CleanUp()
	{
	}
}
