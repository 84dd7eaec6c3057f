/*
 * Runs a PLS regression (quantification) model per block: forward preprocessing modules, then PLS
 * prediction written straight into the result frame, then reverse modules on that prediction. Each
 * PLS output variable is registered as a real-time variable bound to its property factor's Min and
 * Max. Band names come from the same "variables" list, so variables and bands follow one order.
 * Result frames come from a holder-owned pool that PoolNewFrame draws from by chunk, and CleanUp
 * releases the reverse modules, the pool and the PLS module after the base class.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    public class RtPlsModelModuleHolder : RtModelModuleHolder
    {
        private readonly RtModelFramePool _framePool;

        private readonly PlsRtModule _plsRtModule;
        private readonly List<IRtModule> _reverseModules = new List<IRtModule>();

        public RtPlsModelModuleHolder(Analyse analyse, RtModelParameters modelParameters, BandCount bandCount,
            LineWidth frameColumns, BandNames bandNames, int blocks, SegmentationList segmentations) : base(analyse,
            modelParameters, bandCount, frameColumns, bandNames, blocks, segmentations
        )
        {
            var model = modelParameters.Model;
            var plsModuleSetup = model.Modules.GetModule("Pls");
            _plsRtModule = new PlsRtModule(plsModuleSetup);

            // Reads the BandNames property, which is available here because the base constructor
            // has already run; frames are of Quantification type.
            _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames
                , RtModelFrame.ModelFrameType.Quantification, 300
            );

            AddRealtimeVariables(plsModuleSetup, analyse.PropertyFactors);

            RtModelHolderHelper.AddModulesFromSetupList(model.Forward, PreProcessingModules, blocks);
            RtModelHolderHelper.AddModulesFromSetupList(model.Reverse, _reverseModules, blocks);
        }

        private void AddRealtimeVariables(RtModelParameters.RtModuleSetup plsModuleSetup,
            PropertyList propertyList)
        {
            // The position i in the setup array becomes the variable's index, e.g. variables ["a",
            // "b"] gives "b" index 1.
            var variables = plsModuleSetup.GetStringArray("variables");
            for (var i = 0; i < variables.Count; i++)
            {
                // The cast requires each name to resolve to a PropertyFactor, and any other type
                // throws InvalidCastException; that factor's Min and Max become the variable's
                // range.
                var variable = (PropertyFactor) propertyList.GetByName(variables[i]);
                RealtimeVariables.Add(new RtVariable(this, variable, variables[i], i, variable.Min
                    , variable.Max
                ));
            }
        }

        protected internal sealed override void ApplyLocal(RtFrame preProcessingFrame,
            RtModelFrame resultFrame,
            BlockInfo blockInfo)
        {
            var block = blockInfo.Block;

            var preProcessingMatrix = preProcessingFrame.GetFloatMatrix((BlockIndex) block);

            for (var i = 0; i < PreProcessingModules.Count; i++)
            {
                PreProcessingModules[i]
                    .Apply(preProcessingMatrix, block);
            }

            // No separate prediction frame is used here: the PLS output is written into the result
            // block itself, and the reverse modules then run on that same matrix.
            var prediction = resultFrame.GetFloatMatrix((BlockIndex) block);
            _plsRtModule.Apply(
                preProcessingMatrix,
                prediction,
                blockInfo.Thread, block);

            // Each entry must implement IRtModuleWithReverse or the cast throws; the modules run
            // in setup order.
            for (var i = 0; i < _reverseModules.Count; i++)
            {
                ((IRtModuleWithReverse) _reverseModules[i]).ApplyReverse(prediction);
            }

            // Runs after the reverse modules, so saturation is reset from the final values.
            blockInfo.ResetSaturated(prediction);
        }

        protected internal sealed override IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            // Names are resolved through the property factors for the Pls "variables" array, the
            // same list AddRealtimeVariables walks.
            return analyse.PropertyFactors.GetVariableNames(
                analyse,
                modelParameter.Model.Modules.GetModule("Pls").GetStringArray("variables")
            );
        }

        public sealed override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
        {
            // Instead of creating a frame, takes the pool's frame for the given chunk and pushes
            // it onto the stack.
            frameStack.AddModelFrame(_framePool.Frame(chunk));
        }

        public override void CleanUp()
        {
            base.CleanUp();
            // Each reverse module is cleaned up and the list emptied, so a second CleanUp does not
            // clean them again.
            _reverseModules.ForEach(m => m.CleanUp());
            _reverseModules.Clear();
            _framePool.CleanUp();
            _plsRtModule.CleanUp();
        }
    }
}
