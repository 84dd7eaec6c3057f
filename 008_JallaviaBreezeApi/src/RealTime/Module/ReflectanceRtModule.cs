/*
 * Converts a block to reflectance much like the radiance module. It skips the reference
 * multiplication when no reciprocal frame exists and applies the maximum-value check only if
 * enabled. It can also scale the result by an integer baseline offset.
 */
using Google.Protobuf.WellKnownTypes;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.References;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;
using Microsoft.Win32.SafeHandles;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class ReflectanceRtModule : AbstractRadRefRtModule
{
	private readonly int _baseLineOffset;
	private readonly bool _checkMaxValue;

	public ReflectanceRtModule(ValueCorrectionPixels valueCorrectionPixels, IntegrationTimes? integrationTime = null
		, int baseLineOffset =	0, bool checkMaxValue = true, RtWorkflow.ReferenceConvertTo convertTo = RtWorkflow.ReferenceConvertTo.Reflectance)
	: base(valueCorrectionPixels, integrationTime, convertTo)
	{
		_baseLineOffset = baseLineOffset;
		_checkMaxValue = checkMaxValue;
	}

	/// <summary>
	/// Built this way, _baseLineOffset stays 0 and _checkMaxValue false, so no scaling or maximum
	/// check happens.
	/// </summary>
	public ReflectanceRtModule(RefFrame refFrame) : base(refFrame)
	{
	}

	public override void Apply(FloatMatrix xMatrix, int block)
	{
		base.Apply(xMatrix, block);
		var xM = xMatrix.Matrix;

		if (_refFrame.OneDivAbsRefFrame != null)
		{
			xM.PointwiseMultiply(_refFrame.OneDivAbsRefFrame.GetFloatMatrix(block).Matrix, xM);

			var tempFrame = _refFrame.TempAdjustmentMatrix;
			if (tempFrame != null)
			{
				xM.PointwiseMultiply(tempFrame.GetFloatMatrix(block).Matrix, xM);
			}
		}

		CheckData(xMatrix, block, _checkMaxValue);
		// Scaling runs after CheckData, so the check sees unscaled values; an offset of 10000
		// turns 0.42 into 4200.
		if (_baseLineOffset > 0)
		{
			xM.Multiply(_baseLineOffset, xM);
		}
	}

	public override string ToString()
	{
		return "Reflectance";
	}
}
