/*
 * Separates curves for classification by delegating each block to a CurveSeparationRtModule that
 * is built from the category factor and the model parameters. The segmentation list is bound to
 * the chunk's frame stack before the base class pools the model frame, so that sample checks in
 * ApplyLocal see the current chunk. Blocks with no pixel inside the sample skip the module and are
 * zero-filled. There is one output band for each configured model, named after it.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using static Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.IntensitySegmentation;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtCurveSeparationModuleHolder : RtClassificationModelModuleHolder
{
    private readonly CurveSeparationRtModule curveSeparationModule;

    public RtCurveSeparationModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount bandCount, LineWidth frameColumns, BandNames bandNames, int blocks, SegmentationList segmentations) : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
    {
        CategoryFactor categoryFactor = analyse.CategoryFactor;
        // The category variable is registered with this holder so that the classification result
        // can be exposed as a real-time variable.
        curveSeparationModule = new CurveSeparationRtModule(categoryFactor, modelParameter, blocks); RealtimeVariables.Add(new RtCategoryVariable(this, categoryFactor));
    }

    public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
    {
        // Segmentation must point at this chunk's frames before pooling, since ApplyLocal queries
        // it for the same chunk.
        Segmentations.SetFrame(frameStack, chunk);
        base.PoolNewFrame(frameStack, chunk, blocks);
    }

    protected internal override sealed IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
    {
        var bandNames = new List<string>();
        foreach (var model in modelParameter.Models)
        {
            bandNames.Add(model.Name);
        }
        return bandNames;
    }
    
    protected internal override sealed void ApplyLocal(RtFrame matrixX, RtModelFrame matrixY, BlockInfo blockInfo)
    {
        int thread = blockInfo.Thread;
        int block = blockInfo.Block;
        var result = matrixY.GetFloatMatrix(block);
        SegmentationList.SegmentationBlock segmentationBlock = Segmentations.IsWithinSample(matrixX, blockInfo.Chunk, thread, block);
        // The module writes straight into the block of the model frame; `result` is that same
        // block and is used only for the zero fill.
        if (segmentationBlock.NumberWithin > 0) curveSeparationModule.Apply(matrixX.GetFloatMatrix(block), matrixY.GetFloatMatrix(block), thread, block, segmentationBlock);
        else result.Fill(0);
    }
}
