/*
 * Classifies each block's pixels by passing the preprocessed float data to an external Python
 * script, using one PythonWorker per worker thread, and writes a clamped class index and a score
 * into the result frame. The constructor reads the interpreter and script path from the "Base"
 * module setup. PoolNewFrame binds the segmentation to the new frame stack before base pooling,
 * which lets ApplyLocal detect and zero blocks with no in-sample pixels. CleanUp disposes every
 * worker.
 */
using Jallavia.Breeze.Api.Entry.Factors.Property;
using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.RealTime.Descriptor.Python;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Type = Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using NLog;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

/// <summary>
/// Real-time model holder that classifies samples using external Python code.
/// Each worker thread owns its own <see cref="PythonWorker"/> instance.
/// </summary>
public class RtPythonClassificationModuleHolder:RtClassificationModelModuleHolder {
  /// <summary>
  /// Indexed by BlockInfo.Thread, so the constructor's threads argument must exceed every thread
  /// number passed to ApplyLocal.
  /// </summary>
  private readonly PythonWorker[] _workers;
  private readonly int _maxClassIndex;

  public RtPythonClassificationModuleHolder(Analyse analyse, RtModelParameters modelParameter, Type.BandCount bandCount,
    Type.LineWidth frameColumns, Type.BandNames bandNames,
    int blocks, SegmentationList segmentations, int threads)
    : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks,segmentations) {
    RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor));
    if (analyse.PropertyFactors.Count > 0) {
      RealtimeVariables.Add(new RtVariable(this, (PropertyFactor)analyse.PropertyFactors[0], 1));
    }
    
    RtModelParameters.RtModuleSetup module = modelParameter.Model.GetModule("Base");
    string pythonInterpreter = module.GetString("interpreter");
    string pythonFile = module.GetString("file");
    
    _workers = new PythonWorker[threads];
    for (int i = 0; i < threads; i++)
      _workers[i] = new PythonWorker(pythonInterpreter, pythonFile);

    // Largest allowed class index is max(MaxSize, ClassCount) minus one, floored at 0; for
    // example, ClassCount 4 and MaxSize 3 give 3. With no category factor, int.MaxValue leaves
    // only the lower clamp in effect.
    _maxClassIndex = Analyse.CategoryFactor != null
      ? Math.Max(0, Math.Max(Analyse.CategoryFactor.MaxSize(), Analyse.CategoryFactor.ClassCount) - 1)
      : int.MaxValue;
  }

  protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter) {
    List<string> bandnames=new List<string>();
    bandnames.AddRange(modelParameter.Models.Select(model => model.Name));
    return bandnames;
  }

  public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks) {
    Segmentations.SetFrame(frameStack, chunk);
    base.PoolNewFrame(frameStack, chunk, blocks);
  }

  protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo) {
    int thread = blockInfo.Thread;
    int block = blockInfo.Block;
    FloatMatrix predictedMatrix = resultFrame.GetFloatMatrix(block);

    //on non segmented pixels, set category to 0 and the probability to 0
    if (Segmentations.IsWithinSample(preProcessingFrame, blockInfo.Chunk, thread, block).NumberWithin <= 0) {
      predictedMatrix.Fill(0);
      return;
    }

    //Get the raw data.
    FloatMatrix data = preProcessingFrame.GetFloatMatrix(block);

    //Get the predicted values from the python code.
    float[] classification = _workers[thread].ProcessFrame(data.Data, preProcessingFrame.Rows.Value);
    // The script returns (score, class) pairs per column. The loop stops at whichever runs out
    // first, columns or complete pairs, and leaves any remaining columns unwritten.
    for (int i = 0, j = 0; (i < data.Columns && j + 1 < classification.Length); i++, j +=2) {
      // The float class is truncated toward zero and then clamped: with _maxClassIndex 3, a
      // returned 7.0 becomes 3 and -1.0 becomes 0.
      int clazz = (int) classification[j + 1];
      predictedMatrix[0, i] = Math.Clamp(clazz, 0, _maxClassIndex);
      if(predictedMatrix.Rows > 1)
        predictedMatrix[1, i] = classification[j];
    }
  }

  public override void CleanUp() {
    base.CleanUp();
    foreach (PythonWorker w in _workers)
      w?.Dispose();
    // Clearing the array makes a repeated CleanUp do nothing more, since the loop skips null
    // entries.
    Array.Clear(_workers);
  }
}
