/*
 * Sets up a classification stage that runs a list of pretreatment modules over its input frame and
 * leaves the category result in a pooled model frame. For each chunk, PoolNewFrame places a model
 * frame and a raw input frame, stored under the analysis Uid, on the frame stack.
 * PreProcessingFrame later fetches that same input frame by the same key, so pooling must happen
 * before processing. ApplyLocal only pretreats the block in place and refreshes its saturation
 * state. The output has a single band.
 */
using System.Runtime.InteropServices;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

/// <summary>
/// Two pools are kept: _framePool supplies the classification model frames, and the inherited
/// framePool supplies the input frames.
/// </summary>
public class RtClassificationClusterModelModuleHolder : RtModelModuleHolder
{
    private readonly RtModelFramePool _framePool;

    public RtClassificationClusterModelModuleHolder(Analyse analyse, IList<IRtModule> pretreatments, RtModelParameters modelParameters, BandCount bandCount, LineWidth frameColumns, BandNames bandNames, int blocks, SegmentationList segmentations) : base(analyse, modelParameters, bandCount, frameColumns, bandNames, blocks, segmentations)
    {
        _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames, RtModelFrame.ModelFrameType.Classification, 300);
        // The input frames have the full band count, because they hold spectra before
        // classification.
        framePool = new RtFramePool(bandCount, frameColumns, bandNames, blocks, 300);
        PreProcessingModules.AddRange(pretreatments);
    }

    protected override RtFrame PreProcessingFrame(RtFrameStack frameStack)
    {
        // This returns the frame that PoolNewFrame stored under Analyse.Uid for the current chunk.
        return frameStack.GetFrame(Analyse.Uid);
    }

    protected internal override sealed void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
    {
        int block = blockInfo.Block;
        var matrix = preProcessingFrame.GetFloatMatrix(block);
        // Modules run in list order and each one changes the same block matrix in place, so a
        // later module sees the output of the earlier ones.
        for (int i = 0; i < PreProcessingModules.Count; i++) PreProcessingModules[i].Apply(matrix, block);
        // Saturation is checked again after the pretreatments, since they may have changed the
        // values.
        blockInfo.ResetSaturated(matrix);
    }

    protected internal override sealed IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
    {
        const int count = 1;
        var bandNames = new List<string>(count);
        // SetCount makes the list one element long so that the slot can be written through the
        // span; the only band is named "{analyseUid}_{categoryUid}".
        CollectionsMarshal.SetCount(bandNames, count);
        var bandSpan = CollectionsMarshal.AsSpan(bandNames);
        bandSpan[0] = analyse.Uid + "_" + analyse.CategoryFactor.Uid;
        return bandNames;
    }

    public sealed override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
    {
        frameStack.AddModelFrame(_framePool.Frame(chunk));
        frameStack.AddFrame(Analyse.Uid, framePool.Frame(chunk));
    }

    public override void CleanUp()
    {
        base.CleanUp();
        _framePool.CleanUp();
    }
}
