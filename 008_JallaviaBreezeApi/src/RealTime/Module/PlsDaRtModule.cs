/*
 * Assigns each pixel a class from its per-class PLS-DA outputs. It takes the row with the highest
 * value strictly between the two cutoffs and maps that row to a class index. Cutoffs can come from
 * a setup, and changes through the properties are written back to it.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class PlsDaRtModule : IRtModuleWithResult
{
	private readonly int[] _map;
	private readonly RtModelParameters.RtModuleSetup? _setup;
	private float _cutOffLow;
	private float _cutOffHigh;
	public float CutOffLow
	{
		get => _cutOffLow;
		set
		{
			_cutOffLow = value;
			// Writes through only when built from a setup; the other constructor leaves _setup
			// null.
			_setup?.SetScalar("cutofflow", value);
		}
	}
	public float CutOffHigh
	{
		get => _cutOffHigh;
		set
		{
			_cutOffHigh = value;
			_setup?.SetScalar("cutoffhigh", value);
		}
	}

	public PlsDaRtModule(CategoryFactor factor, RtModelParameters.RtModuleSetup plsModuleSetup, RtModelParameters.RtModuleSetup setup)
		: this(factor, plsModuleSetup.GetStringArray("variables"),
			setup.GetScalarFloat("cutofflow", 0), setup.GetScalarFloat("cutoffhigh", 0))
	{
		_setup = setup;
	}

	public PlsDaRtModule(CategoryFactor factor, IList<string> classNames, float cutOffLow, float cutOffHigh)
	{
		_cutOffLow = cutOffLow;
		_cutOffHigh = cutOffHigh;

		_map = new int[classNames.Count];
		for (int i = 0; i < _map.Length; i++)
		{
			// Row i maps to the factor's index for class name i, or to i + 1 when factor is null.
			_map[i] = factor?.GetClassIndex(classNames[i]) ?? i + 1;
		}
	}

	public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
	{
		var limit = xMatrix.Columns;
		for (var i = 0; i < limit; i++)
		{
			yMatrix.Data[i] = Classify(xMatrix, i);
		}
	}

	public void Append(FloatMatrix xMatrix, FloatMatrix yMatrix)
	{
		var limit = xMatrix.Columns;
		for (var i = 0; i < limit; i++)
		{
			// Pixels already at 0 stay 0; only nonzero ones are classified again.
			if (yMatrix.Data[i] != 0)
			{
				yMatrix.Data[i] = Classify(xMatrix, i);
			}
		}
	}

	/// <summary>
	/// Column p starts at rows * p. Cutoffs 0.5 and 1.5 with values [0.3, 0.9, 1.7] pick row 1,
	/// since 1.7 is not below the high cutoff; with no value between the cutoffs the result is 0.
	/// </summary>
	private int Classify(FloatMatrix xMatrix, int p)
	{
		var answer = 0;
		float max = _cutOffLow;
		var rows = xMatrix.Rows;
		int pos = rows * p;
		var data = xMatrix.Data;
		for (short i = 0; i < rows; i++)
		{
			var dataPosValue = data[pos + i];
			if (dataPosValue > max && dataPosValue < _cutOffHigh)
			{
				max = dataPosValue;
				answer = _map[i];
			}
		}

		return answer;
	}

	private int ClassifyDistance(FloatMatrix xMatrix, int p)
	{
		var answer = 0;
		float distance = float.MaxValue;
		var rows = xMatrix.Rows;
		int pos = rows * p;
		var data = xMatrix.Data;
		for (short i = 0; i < rows; i++)
		{
			var length = MathF.Abs(1f - data[pos + i]);
			if (length < distance && data[pos + i] > CutOffLow && data[pos + i] < CutOffHigh)
			{
				distance = length;
				answer = _map[i];
			}
		}

		return answer;
	}

	public override string ToString()
	{
		return "PlsDA";
	}

	public void CleanUp()
	{
	}
}
