/*
 * Applies the configured pretreatment modules in place to the raw block data and marks saturated
 * pixels, without writing anything into the result frame. Each chunk gets two frames: a
 * quantification model frame from the private pool, and a raw frame from the inherited framePool
 * registered under the analyse uid. PreProcessingFrame then looks that raw frame up by the same
 * uid.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Type = Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtQuantificationPcaMemoryModelModuleHolder : RtModelModuleHolder {
  private readonly RtModelFramePool _framePool;

  public RtQuantificationPcaMemoryModelModuleHolder(
    Analyse analyse, IList<IRtModule> pretreatments, RtModelParameters modelParameters,
    Type.BandCount bandCount, Type.LineWidth frameColumns, Type.BandNames bandNames,
    int blocks, SegmentationList segmentations)
    : base(analyse, modelParameters, bandCount, frameColumns, bandNames, blocks,
           segmentations) {
    _framePool = new RtModelFramePool(frameColumns:frameColumns, blocks, analyse, BandNames, RtModelFrame.ModelFrameType.Quantification, initialSize:300);
    framePool = new RtFramePool(bandCount, frameColumns, bandNames, blocks, 300);
    PreProcessingModules.AddRange(pretreatments);
  }

  protected override RtFrame PreProcessingFrame(RtFrameStack frameStack) {
    // Uses the same Analyse.Uid key under which PoolNewFrame registers the raw frame.
    return frameStack.GetFrame(Analyse.Uid);
  }

  protected internal sealed override void ApplyLocal(RtFrame preProcessingFrame,
    RtModelFrame resultFrame, BlockInfo blockInfo) {
    int block = blockInfo.Block;
    FloatMatrix data = preProcessingFrame.GetFloatMatrix(block);
    //Preprocessing.
    for (int i = 0; i < PreProcessingModules.Count; i++) {
      // Modules run in list order and each changes data in place, so later pretreatments see the
      // results of earlier ones.
      PreProcessingModules[i].Apply(data, block);
    }

    // Saturation is reset from the pretreated data, not from the raw values.
    blockInfo.ResetSaturated(data);
  }

  protected internal sealed override IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
    RtModelParameters modelParameter) {
    List<string> names = [];
    foreach (PropertyFactor propertyFactor in analyse.PropertyFactors) {
      names.Add(analyse.Uid + "_" + propertyFactor.Uid);
    }
    return names;
  }

  public sealed override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks) {
    frameStack.AddModelFrame(_framePool.Frame(chunk));
    frameStack.AddFrame(Analyse.Uid, framePool.Frame(chunk));
  }

  public override void CleanUp() {
    base.CleanUp();
    _framePool.CleanUp();
  }
}
