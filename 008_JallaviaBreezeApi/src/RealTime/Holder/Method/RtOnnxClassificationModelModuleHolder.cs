/*
 * Classification holder that runs an ONNX model through RtOnnxOperation for each block and exposes
 * its confidence cut-off as text. The constructor loads the forward modules into the inherited
 * preprocessing list and builds the operation with the preprocessing frame's maximum block column
 * count and IncIdxArray's length. It then registers a category variable, plus a confidence
 * variable when confidence storage is on. For each chunk the segmentation is updated before the
 * base pools a frame, and after inference each block's saturation is reset from its result.
 */
using Jallavia.Breeze.Api.Entry.Factors.Property;
using System.Globalization;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    public class RtOnnxClassificationModelModuleHolder : RtClassificationModelModuleHolder
    {
        private readonly RtOnnxOperation _rtOnnxOperation;

        public RtOnnxClassificationModelModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount frameRows, LineWidth frameColumns, BandNames rowsBandNames, int blocks, SegmentationList segmentations, bool? useHardwareAcceleration, int numberOfThreads, OnnxRtModule.ModelType modelType) : base(analyse, modelParameter, frameRows, frameColumns, rowsBandNames, blocks, segmentations)
        {
            RtModelParameters.RtModel model = modelParameter.Model;
            RtModelParameters.RtModuleSetup modelParameters =
                modelParameter.Model.GetModule("Base");
            RtModelHolderHelper.AddModulesFromSetupList(model.Forward, PreProcessingModules, blocks);
            // A null useHardwareAcceleration is treated as false, and StoreConfidence falls back
            // to false when the setup does not define it.
            _rtOnnxOperation = new RtOnnxOperation(segmentations, modelParameter,
                PreProcessingModules, _preProcessingFrame.GetBlockLayout().MaxBlockSizeInColumns,
                IncIdxArray.Length, numberOfThreads, useHardwareAcceleration ?? false, modelType, null,
                modelParameters.GetBool("StoreConfidence",false));

            // Add variables from analyse
            var categoryFactor = analyse.CategoryFactor;
            var variable = new RtCategoryVariable(this, categoryFactor);
            RealtimeVariables.Add(variable);
            if (_rtOnnxOperation.StoreConfidence)
            {
                // The confidence variable uses the first property factor at index 1, so the
                // analyse needs at least one property factor when StoreConfidence is set.
                RealtimeVariables.Add(new RtVariable(this, (PropertyFactor)analyse.PropertyFactors[0], 1));
            }
        }

        protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
        {
            // Band names are the names of all models in the parameters, in their listed order.
            return modelParameter.Models.Select(model => model.Name).ToList();
        }

        public string CutOffLow
        {
            get
            {
                // Formatted with the invariant culture so the text does not depend on locale.
                return _rtOnnxOperation.ConfidenceLevel.ToString(CultureInfo.InvariantCulture);
            }
            set
            {
                // Parses the text to a float and passes it to the operation, which updates every
                // per-thread module and the setup.
                _rtOnnxOperation.ConfidenceLevel = value.ToNumberFloat();
            }
        }
        
        public string CutOffHigh
        {
            get
            {
                // The upper cut-off is always 1.
                return "1";
            }
        }    

        public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
        {
            _rtOnnxOperation.NewLine(frameStack, chunk);
            base.PoolNewFrame(frameStack, chunk, blocks);
        }
        
        protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
        {
            _rtOnnxOperation.Apply(preProcessingFrame,resultFrame,blockInfo);
            blockInfo.ResetSaturated(resultFrame.GetFloatMatrix(blockInfo.Block));
        }

        public override void CleanUp()
        {
            base.CleanUp();
            _rtOnnxOperation.CleanUp();
        }

        public override bool SupportsHierarchy => true;
    }
}
