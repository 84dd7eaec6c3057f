/*
 * Runs a PLS-DA classification model block by block: forward preprocessing, PLS prediction into
 * the inherited prediction frame, reverse modules on those predictions, then the PLS-DA step that
 * fills the result frame. When the model also defines DmodX or Hotelling, the PCA holder's
 * OutlierRtModule writes its statistics first, and the PLS-DA output is appended after them. The
 * cut-off values used by PlsDaRtModule are exposed as strings for reading and setting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    public class RtPlsDaModelModuleHolder : RtClassificationModelModuleHolder
    {
        private readonly PlsRtModule _plsRtModule;
        private readonly PlsDaRtModule _plsDaRtModule;
        private readonly RtPcaModelModuleHolder.OutlierRtModule _outlierRtModule;
        /// <summary>
        /// Filled from the model's Reverse setup list; ApplyLocal casts every entry to
        /// IRtModuleWithReverse, so a module without that interface throws InvalidCastException
        /// there.
        /// </summary>
        private readonly List<IRtModule> _reverseModules = new List<IRtModule>();

        public RtPlsDaModelModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount bandCount,
            LineWidth frameColumns, BandNames bandNames, int blocks, SegmentationList segmentations)
            : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            var model = modelParameter.Model;
            // The same Pls setup is passed to both the PLS module and the PLS-DA module.
            var plsModuleSetup = model.Modules.GetModule("Pls");
            _plsRtModule = new PlsRtModule(plsModuleSetup);

            var categoryFactor = analyse.CategoryFactor;

            _plsDaRtModule = new PlsDaRtModule(categoryFactor, plsModuleSetup,
                model.Modules.GetModule("PlsDA"));

            RtModelHolderHelper.AddModulesFromSetupList(model.Forward, PreProcessingModules, blocks);
            RtModelHolderHelper.AddModulesFromSetupList(model.Reverse, _reverseModules, blocks);

            _outlierRtModule = new RtPcaModelModuleHolder.OutlierRtModule(analyse, model.Modules, frameColumns, blocks);

            RealtimeVariables.Add(new RtCategoryVariable(this, categoryFactor));
        }

        public string CutOffLow
        {
            // Formatted with the invariant culture so the decimal separator is always '.', e.g.
            // 0.5 reads as "0.5"; the setter parses through RtDataFormat.ToNumberFloat.
            get => _plsDaRtModule.CutOffLow.ToString(CultureInfo.InvariantCulture);
            set => _plsDaRtModule.CutOffLow = RtDataFormat.ToNumberFloat(value);
        }

        public string CutOffHigh
        {
            get => _plsDaRtModule.CutOffHigh.ToString(CultureInfo.InvariantCulture);
            set => _plsDaRtModule.CutOffHigh = RtDataFormat.ToNumberFloat(value);
        }

        protected internal sealed override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
            BlockInfo blockInfo)
        {
            var thread = blockInfo.Thread;
            var block = blockInfo.Block;

            var preProcessingMatrix = preProcessingFrame.GetFloatMatrix((BlockIndex) block);

            for (var i = 0; i < PreProcessingModules.Count; i++)
            {
                PreProcessingModules[i].Apply(preProcessingMatrix, block);
            }

            // Predictions go to the inherited PredictionFrame, not the result frame, because the
            // PLS-DA step turns them into the result afterwards.
            var predictionMatrix = PredictionFrame.GetFloatMatrix((BlockIndex) block);
            _plsRtModule.Apply(preProcessingMatrix, predictionMatrix, thread, block);

            // Reverse modules run on the prediction matrix in setup order before the PLS-DA step
            // reads it.
            for (var i = 0; i < _reverseModules.Count; i++)
            {
                ((IRtModuleWithReverse) _reverseModules[i]).ApplyReverse(predictionMatrix);
            }

            // With outlier statistics, the outlier stage fills the result block first and Append
            // adds the PLS-DA output to it; without them, Apply writes the result block alone.
            if (_outlierRtModule.Enabled())
            {
                _outlierRtModule.Apply(preProcessingFrame, resultFrame, thread, block);
                _plsDaRtModule.Append(predictionMatrix, resultFrame.GetFloatMatrix((BlockIndex) block));
            }
            else
            {
                var resultMatrix = resultFrame.GetFloatMatrix((BlockIndex) block);

                _plsDaRtModule.Apply(predictionMatrix, resultMatrix, thread, block);
            }

            // Saturation is reset from the finished result block, after every writer for this
            // block has run.
            blockInfo.ResetSaturated(resultFrame.GetFloatMatrix((BlockIndex) block));
        }

        protected internal sealed override IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            // Band names come straight from the Pls setup's "variables" array.
            return modelParameter.Model.GetModule("Pls").GetStringArray("variables");
        }

        public override void CleanUp()
        {
            base.CleanUp();
            _plsRtModule.CleanUp();
            _plsDaRtModule.CleanUp();
            _outlierRtModule.CleanUp();
        }
    }
}
