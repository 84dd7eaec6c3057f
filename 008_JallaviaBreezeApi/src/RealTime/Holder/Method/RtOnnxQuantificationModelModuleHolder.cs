/*
 * Quantification holder that runs an ONNX model through RtOnnxOperation and registers one variable
 * per property factor. It owns its frame pool, so PoolNewFrame updates the segmentation and adds a
 * pooled frame without calling the base class. The constructor builds the preprocessing list
 * before the operation, which receives that list along with the preprocessing frame's maximum
 * block column count and IncIdxArray's length.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    public class RtOnnxQuantificationModelModuleHolder : RtModelModuleHolder
    {
        private readonly RtModelFramePool _framePool;

        private readonly RtOnnxOperation _rtOnnxOperation;

        public RtOnnxQuantificationModelModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount frameRows, LineWidth frameColumns, BandNames rowsBandNames, int blocks, SegmentationList segmentations, bool? useHardwareAcceleration, int numberOfThreads) : base(analyse, modelParameter, frameRows, frameColumns, rowsBandNames, blocks, segmentations)
        {
            RtModelParameters.RtModel model = modelParameter.Model;
            _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames, 
                RtModelFrame.ModelFrameType.Quantification);
            RtModelHolderHelper.AddModulesFromSetupList(model.Forward, PreProcessingModules, blocks);
            _rtOnnxOperation = new RtOnnxOperation(segmentations, modelParameter,
                PreProcessingModules, _preProcessingFrame.GetBlockLayout().MaxBlockSizeInColumns,
                IncIdxArray.Length, numberOfThreads, useHardwareAcceleration ?? false, OnnxRtModule.ModelType.Quantification);
            
            // Add variables from analyse
            var count = 0;
            // Variable indices follow the order of the property factors, starting from 0.
            foreach (var propertyFactor in analyse.PropertyFactors)
            {
                RealtimeVariables.Add(new RtVariable(this,propertyFactor,count++));
            }
        }

        protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
        {
            return analyse.PropertyFactors.GetVariableNames(analyse);
        }

        protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
        {
            _rtOnnxOperation.Apply(preProcessingFrame,resultFrame,blockInfo);
            // Runs after inference, so the saturation reset uses this block's new result.
            blockInfo.ResetSaturated(resultFrame.GetFloatMatrix(blockInfo.Block));
        }

        public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
        {
            // The segmentation must point at this chunk before any of its blocks reach Apply.
            _rtOnnxOperation.NewLine(frameStack,chunk);
            frameStack.AddModelFrame(_framePool.Frame(chunk));
        }

        public override void CleanUp()
        {
            // Base resources are released first, then the operation, which stops inference and
            // disposes the session, and finally the pooled frames.
            base.CleanUp();
            _rtOnnxOperation.CleanUp();
            _framePool.CleanUp();
        }
    }
}
