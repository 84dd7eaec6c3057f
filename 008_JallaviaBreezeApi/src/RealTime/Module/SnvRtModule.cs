#nullable enable

using Jallavia.Breeze.Api.Util.Matrix;
using Microsoft.Win32.SafeHandles;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class SnvRtModule : IRtModule
{
	/// <summary>
	/// Standard normal variate: each pixel's spectrum (a column of the block) gets mean 0 and
	/// standard deviation 1; a flat spectrum becomes all zeros.
	/// </summary>
	public void Apply(FloatMatrix xMatrix, int block)
	{
		var bands = xMatrix.Rows;
		var data = xMatrix.Data;
		for (var c = 0; c < xMatrix.Columns; c++)
		{
			var spectrum = data.AsSpan(c * bands, bands);
			double sum = 0, sumSq = 0;
			foreach (var v in spectrum)
			{
				sum += v;
				sumSq += (double)v * v;
			}
			var mean = sum / bands;
			var variance = bands > 1 ? (sumSq - sum * mean) / (bands - 1) : 0;
			var std = variance > 0 ? Math.Sqrt(variance) : 0;
			for (var i = 0; i < bands; i++)
				spectrum[i] = std > 0 ? (float)((spectrum[i] - mean) / std) : 0f;
		}
	}

	public void CleanUp()
	{
	}

	public override string ToString() => "SNV";
}
