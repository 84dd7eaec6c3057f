/*
 * Builds the real-time, per-block processing for a PCA-type classification model. Forward
 * preprocessing modules from the model setup run on each block, and an outlier stage then writes
 * Hotelling T2 from predicted scores, a DmodX-based statistic, or both, into the result frame.
 * OutlierRtModule owns its own intermediate frames for scores and DmodX, and the PLS-DA holder
 * reuses it. Which statistics exist is decided at construction from the modules the setup lists,
 * and CleanUp releases the base resources before the outlier stage's frames and modules.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    public class RtPcaModelModuleHolder : RtClassificationModelModuleHolder
    {
        /// <summary>
        /// Created in the constructor even when the setup lists neither DmodX nor Hotelling; in
        /// that case its Apply does nothing.
        /// </summary>
        private readonly OutlierRtModule _outlierRtModule;

        public RtPcaModelModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount bandCount,
            LineWidth frameColumns, BandNames bandNames, int blocks, SegmentationList segmentations)
            : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            var model = modelParameter.Model;
            _outlierRtModule = new OutlierRtModule(analyse, model.Modules, frameColumns, blocks);

            // Forward modules are appended to the inherited PreProcessingModules list, so
            // ApplyLocal runs them in setup order.
            RtModelHolderHelper.AddModulesFromSetupList(model.Forward, PreProcessingModules, blocks);
            // Registers a single category variable bound to this holder and the analysis's
            // category factor.
            RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor));
        }

        protected internal sealed override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
            BlockInfo blockInfo)
        {
            var block = blockInfo.Block;

            // Every module is handed the same block matrix in list order with no separate output
            // matrix, so whatever a module changes is what the next one receives.
            for (var i = 0; i < PreProcessingModules.Count; i++)
            {
                PreProcessingModules[i]
                    .Apply(preProcessingFrame.GetFloatMatrix((BlockIndex) block), block);
            }

            // The outlier stage reads the preprocessed block and writes its statistics into the
            // result block; with no DmodX or Hotelling configured, nothing in this method writes
            // the result block.
            _outlierRtModule.Apply(preProcessingFrame, resultFrame, blockInfo.Thread, block);
        }

        protected internal sealed override IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            // The model exposes one output band, named by the analysis Uid, whatever the model
            // parameters hold.
            return new List<string>(1)
            {
                analyse.Uid,
            };
        }

        public override void CleanUp()
        {
            base.CleanUp();
            _outlierRtModule.CleanUp();
        }

        /// <summary>
        /// Holds up to two statistic groups, DmodX with Dcrit and Tpred with Hotelling, each with
        /// an intermediate frame sized by frameColumns and blocks.
        /// </summary>
        public class OutlierRtModule
        {
            private readonly RtModelFrame _dmodXFrame;
            private readonly DmodxRtModule _dmodxRtModule;
            private readonly DcritRtModule _dcritRtModule;

            private readonly RtModelFrame _predFrame;
            private readonly TPredRtModule _predRtModule;
            private readonly HotellingT2RtModule _hotellingRtModule;

            public OutlierRtModule(Analyse analyse, RtModelParameters.RtModuleSetupList rtModel,
                LineWidth frameColumns, int blocks)
            {
                // DmodX is built together with a Dcrit module from the same setup list, plus a
                // one-column intermediate frame named "1" that holds DmodX values before Dcrit
                // reads them.
                if (rtModel.HasModule("DmodX"))
                {
                    _dmodXFrame = new RtModelFrame(analyse, new List<string>()
                    {
                        "1",
                    }, frameColumns, blocks, RtModelFrame.ModelFrameType.Classification);
                    _dmodxRtModule = new DmodxRtModule(rtModel.GetModule("DmodX"), blocks);
                    _dcritRtModule = new DcritRtModule(rtModel.GetModule("Dcrit"));
                }

                // Hotelling also needs a Tpred setup: Tpred projects the preprocessed block into a
                // score frame whose column count comes from Tpred's "components" value, and
                // Hotelling reads that frame.
                if (rtModel.HasModule("Hotelling"))
                {
                    var tPredSetup = rtModel.GetModule("Tpred");
                    _predFrame = new RtModelFrame(analyse, GetComponentList(tPredSetup.GetScalarInt("components", 0)),
                        frameColumns, blocks,
                        RtModelFrame.ModelFrameType.Classification);
                    _predRtModule = new TPredRtModule(tPredSetup);
                    _hotellingRtModule = new HotellingT2RtModule(rtModel.GetModule("Hotelling"));
                }
            }

            public bool Enabled()
            {
                // Each frame is created only together with its modules, so checking the two frames
                // tells whether any statistic was configured.
                return _dmodXFrame != null || _predFrame != null;
            }

            public void Apply(RtFrame preProcessingFrame, RtFrame resultFrame, int thread, int block)
            {
                // With Hotelling configured, Hotelling's Apply writes the result block first and
                // Dcrit then uses Append to add to it; Dcrit's Apply is used only when DmodX is
                // the sole statistic, so the call order here decides what ends up in the result
                // block.
                if (_predFrame != null)
                {
                    var tPredMatrix = _predFrame.GetFloatMatrix((BlockIndex) block);

                    _predRtModule.Apply(
                        preProcessingFrame.GetFloatMatrix((BlockIndex) block),
                        tPredMatrix,
                        thread, block);

                    var hotellingResult = resultFrame.GetFloatMatrix((BlockIndex) block);

                    _hotellingRtModule.Apply(
                        _predFrame.GetFloatMatrix((BlockIndex) block),
                        hotellingResult,
                        thread, block);

                    if (_dmodxRtModule != null)
                    {
                        var dmodxFrameMatrix = _dmodXFrame.GetFloatMatrix((BlockIndex) block);
                        _dmodxRtModule.Apply(
                            preProcessingFrame.GetFloatMatrix((BlockIndex) block),
                            dmodxFrameMatrix, thread, block);

                        _dcritRtModule.Append(
                            _dmodXFrame.GetFloatMatrix((BlockIndex) block),
                            resultFrame.GetFloatMatrix((BlockIndex) block), block);
                    }
                }
                else if (_dmodxRtModule != null)
                {
                    var dmodxFrameMatrix = _dmodXFrame.GetFloatMatrix((BlockIndex) block);
                    _dmodxRtModule.Apply(
                        preProcessingFrame.GetFloatMatrix((BlockIndex) block),
                        dmodxFrameMatrix, thread, block);

                    _dcritRtModule.Apply(
                        _dmodXFrame.GetFloatMatrix((BlockIndex) block),
                        resultFrame.GetFloatMatrix((BlockIndex) block), thread, block);
                }
            }

            /// <summary>
            /// Builds one-based column names, e.g. components = 3 gives "1", "2", "3"; zero or a
            /// negative count gives an empty list.
            /// </summary>
            private static List<string> GetComponentList(int components)
            {
                var componentsList = new List<string>();
                for (var i = 0; i < components; i++)
                {
                    componentsList.Add((i + 1) + "");
                }

                return componentsList;
            }

            public void CleanUp()
            {
                // Null-conditional calls cover whichever statistic group was not configured.
                _dmodXFrame?.CleanUp();
                _dmodxRtModule?.CleanUp();
                _dcritRtModule?.CleanUp();
                _predFrame?.CleanUp();
                _predRtModule?.CleanUp();
                _hotellingRtModule?.CleanUp();
            }
        }
    }
}
