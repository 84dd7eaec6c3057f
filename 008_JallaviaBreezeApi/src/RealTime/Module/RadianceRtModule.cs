/*
 * Converts a block to radiance. After the base module's step, each value is multiplied by the
 * reference frame's reciprocal matrix for this block and, when present, by its adjustment matrix.
 * The data is then checked with the maximum-value check off.
 */
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.References;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class RadianceRtModule : AbstractRadRefRtModule
{
    public RadianceRtModule(ValueCorrectionPixels valueCorrectionPixels, IntegrationTimes? integrationTime = null) : base(
        valueCorrectionPixels, integrationTime, RtWorkflow.ReferenceConvertTo.Radiance)
    {
    }

    public RadianceRtModule(RefFrame refFrame) : base(refFrame)
    {
    }

    public override void Apply(FloatMatrix xMatrix, int block)
    {
        base.Apply(xMatrix, block);
        var xM = xMatrix.Matrix;

        // Multiplies in place, using the reference matrix for this block number.
        xM.PointwiseMultiply(_refFrame.OneDivAbsRefFrame.GetFloatMatrix(block).Matrix, xM);
        RtFrame? tempFrame = _refFrame.TempAdjustmentMatrix;
        if (tempFrame != null)
        {
            xM.PointwiseMultiply(tempFrame.GetFloatMatrix(block).Matrix, xM);
        }

        CheckData(xMatrix, block, false);
    }

    public override string ToString()
    {
        return "Radiance";
    }
}
