/*
 * Runs a SIMCA classification on each block: every class model pretreats its own copy of the input
 * and writes a distance into its row of the prediction frame. SimcaRtModule holds one ModelInSimca
 * per model, each with its own forward pretreatments and DmodX module. It writes the distance of
 * model i to row i, so the band names list the model names in that same order.
 * SimcaClassificationRtModule then compares each column's distances with the per-model dcrit
 * limits and writes the chosen class index to result row 0. ApplyLocal chains the two through the
 * inherited PredictionFrame and finally calls ResetSaturated on the result.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtSimcaModelModuleHolder : RtClassificationModelModuleHolder
{
    private readonly SimcaRtModule _simcaRtModule;
    private readonly SimcaClassificationRtModule _classificationRtModule;

    public RtSimcaModelModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount bandCount,
        LineWidth frameColumns, BandNames bandNames, int blocks, ApplyTo applyTo, SegmentationList segmentations)
       : base(analyse, modelParameter, bandCount, frameColumns,
        bandNames, blocks, segmentations)
    {
        // One model entry per model in modelParameter.Models; the same list and order also fix the
        // dcrit and class maps.
        _simcaRtModule = new SimcaRtModule(modelParameter, blocks);
        var categoryFactor = analyse.CategoryFactor;
        _classificationRtModule = new SimcaClassificationRtModule(categoryFactor, modelParameter, applyTo);

        RealtimeVariables.Add(new RtCategoryVariable(this, categoryFactor));
    }

    protected internal sealed override IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
        RtModelParameters modelParameter)
    {
        IList<string> names = new List<string>();

        foreach (var model in modelParameter.Models)
        {
            names.Add(model.Name);
        }

        return names;
    }

    protected internal sealed override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
        BlockInfo blockInfo)
    {
        var thread = blockInfo.Thread;
        var block = blockInfo.Block;

        // The first stage writes one distance row per model into PredictionFrame, and the second
        // stage reads those rows back for the same block.
        _simcaRtModule.Apply(preProcessingFrame.GetFloatMatrix(block), PredictionFrame.GetFloatMatrix(block),
            thread, block);
        _classificationRtModule.Apply(PredictionFrame.GetFloatMatrix(block), resultFrame.GetFloatMatrix(block),
            thread, block);
        blockInfo.ResetSaturated(resultFrame.GetFloatMatrix(block));
    }


    public class SimcaRtModule : IRtModuleWithResult
    {
        /// <summary>
        /// One scratch matrix per block, created on first use with the shape of the incoming
        /// matrix.
        /// </summary>
        private FloatMatrix[] _xCopy;

        private readonly IList<ModelInSimca> _modelInSimcaList = new List<ModelInSimca>();

        public SimcaRtModule(RtModelParameters modelParameter, int blocks)
        {
            foreach (var model in modelParameter.Models)
            {
                _modelInSimcaList.Add(new ModelInSimca(model, blocks));
            }

            _xCopy = new FloatMatrix[blocks];
        }

        public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
        {
            if (_xCopy[block] == null)
            {
                _xCopy[block] = new FloatMatrix(xMatrix.Rows, xMatrix.Columns);
            }

            for (var i = 0; i < _modelInSimcaList.Count; i++)
            {
                // The copy is refreshed from the input before each model, so every model's
                // pretreatment starts from the same data.
                _xCopy[block].CopyFrom(xMatrix);
                _modelInSimcaList[i].Apply(_xCopy[block], yMatrix, block, i);
            }
        }

        public void CleanUp()
        {
            MatrixHelper.CleanUp(in _xCopy);
            _xCopy = null;

            foreach (var model in _modelInSimcaList)
            {
                model.CleanUp();
            }
        }
    }

    private class ModelInSimca
    {
        private readonly DmodxRtModule _dmodxRtModule;
        private readonly IList<IRtModule> _preProcessingModuleList = new List<IRtModule>();

        public ModelInSimca(RtModelParameters.RtModel model, int blocks)
        {
            // Builds this model's forward pretreatment chain, which is applied before DmodX.
            RtModelHolderHelper.AddModulesFromSetupList(model.Forward, _preProcessingModuleList, blocks);

            _dmodxRtModule = new DmodxRtModule(model.Modules.GetModule("DmodX"), blocks);
        }

        public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int block, int index)
        {
            for (var i = 0; i < _preProcessingModuleList.Count; i++)
            {
                _preProcessingModuleList[i].Apply(xMatrix, block);
            }

            // index selects the output row for this model's distance.
            _dmodxRtModule.ApplyIndex(xMatrix, yMatrix, block, index);
        }

        public void CleanUp()
        {
            _dmodxRtModule.CleanUp();
            foreach (var module in _preProcessingModuleList)
            {
                module.CleanUp();
            }
        }
    }

    // Self containing. No writing from outside.
    public class SimcaClassificationRtModule : IRtModuleWithResult
    {
        internal float[] DcritArray;
        internal int[] Map;

        public SimcaClassificationRtModule(CategoryFactor categoryFactor, RtModelParameters modelParameter,
            ApplyTo applyTo)
        {
            var models = modelParameter.Models;
            DcritArray = new float[models.Count];
            Map = new int[models.Count];
            for (var i = 0; i < models.Count; i++)
            {
                var model = models[i];
                var dcritModule = model.Modules.GetModule("Dcrit");
                // A model without a dcrit value gets 0, so only distances below 0 would accept it.
                var dcitValue = dcritModule.GetScalar("dcrit", 0d);
                DcritArray[i] = (float)dcitValue;
                // Maps the model's position to the class index of the category with the same name.
                Map[i] = categoryFactor.GetClassIndex(model.Name);
            }
        }

        public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
        {
            for (var i = 0; i < xMatrix.Columns; i++)
            {
                var result = 0;
                var minimum = float.MaxValue;
                for (var j = 0; j < DcritArray.Length; j++)
                {
                    // Row j holds the distance of model j for pixel column i.
                    var value = xMatrix.Get(j, i);

                    // A model is accepted when its distance is below its own dcrit, and among
                    // accepted models the smallest distance wins. Example: dcrit [1.0, 2.0] and
                    // distances [1.5, 1.2] reject model 0 and choose Map[1]. On a tie, the earlier
                    // model is kept because the comparison is strict.
                    if (value < DcritArray[j] && value < minimum)
                    {
                        result = Map[j];
                        minimum = value;
                    }
                }

                // When no model accepts the column, 0 is written.
                yMatrix.Put(0, i, result);
            }
        }

        public void CleanUp()
        {
            DcritArray = default;
            Map = default;
        }
    }
}
