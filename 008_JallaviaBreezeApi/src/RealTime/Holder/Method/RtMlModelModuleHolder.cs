/*
 * Runs a classification model holder whose per-block work is handed to an RtMlOperations instance
 * built from the model's forward module list. The constructor fills the inherited preprocessing
 * list and passes that same list to the operations object, then registers one category variable.
 * For each new chunk the segmentation is updated before a frame is pooled, and each block then
 * goes through the operations' sample check and preprocessing.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    public class RtMlModelModuleHolder : RtClassificationModelModuleHolder
    {
        private readonly RtMlOperations _operations;

        public RtMlModelModuleHolder(Analyse analyse, RtModelParameters modelParameters, BandCount bandCount,
            LineWidth frameColumns, BandNames rowsBandNames, int blocks, SegmentationList segmentations, int threads) : base(analyse, modelParameters, bandCount, frameColumns, rowsBandNames, blocks, segmentations)
        {
            // Modules go into the inherited list that _operations keeps by reference, so the
            // holder and the operations object share one pipeline.
            RtModelHolderHelper.AddModulesFromSetupList(modelParameters.Model.Forward, PreProcessingModules, blocks);
            _operations = new RtMlOperations(segmentations, PreProcessingModules);

            // Add variables from analyse
            var categoryFactor = analyse.CategoryFactor;
            var variable = new RtCategoryVariable(this, categoryFactor);
            RealtimeVariables.Add(variable);
        }

        protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
        {
            return analyse.PropertyFactors.GetVariableNames(analyse);
        }

        protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
        {
            _operations.Apply(preProcessingFrame,resultFrame,blockInfo);
        }

        public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
        {
            // Segmentation is pointed at the new chunk before the base class pools its frame, so
            // the sample checks for this chunk's blocks use the current frame stack.
            _operations.NewLine(frameStack, chunk);
            base.PoolNewFrame(frameStack, chunk, blocks);
        }

        public override void CleanUp()
        {
            base.CleanUp();
            // Base resources are released first, then the operations object's own.
            _operations.CleanUp();
        }
    }
}
