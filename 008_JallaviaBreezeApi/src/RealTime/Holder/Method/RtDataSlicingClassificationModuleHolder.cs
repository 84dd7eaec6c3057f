/*
 * Classifies pixels by slicing a prediction that another analysis has already produced into value
 * ranges. The ranges, the source analysis Uid and the factor row are read from the "Base" module.
 * Processing reads the source analysis's model frame directly, without copying it into a frame of
 * its own, and writes a slice number into row 0. GetInputAnalyseProperty reports that single
 * dependency, so the source analysis must be computed before this one.
 */
using System.Runtime.InteropServices;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtDataSlicingClassificationModuleHolder : RtClassificationModelModuleHolder
{
    /// <summary>
    /// Slices are checked in list order, and each one covers the half-open range [From, To).
    /// </summary>
    public readonly List<DataSlices> Slices;
    private readonly string _analyseUid;
    private readonly int _factorIndex;

    public RtDataSlicingClassificationModuleHolder(Analyse analyse, IList<IRtModule> pretreatments, RtModelParameters modelParameter, BandCount frameRows, 
        LineWidth frameColumns, BandNames rowsBandNames, int threads, int blocks, SegmentationList segmentations) : base(analyse, modelParameter, frameRows, frameColumns, rowsBandNames, 
        blocks, segmentations)

    {
        RtModelParameters.RtModuleSetup setup = modelParameter.Model.GetModule("Base");
        int count = setup.GetScalarInt("slices", 0);
        Slices = new List<DataSlices>();
        for (int i = 0; i < count; i++)
        {
            // Keys have no suffix for the first slice and then start at 2: three slices read
            // from/to, from2/to2 and from3/to3.
            string nr = (i <= 0 ? "" : (i + 1).ToString())!;
            Slices.Add(new DataSlices(setup.GetScalarFloat("from" + nr, 0), setup.GetScalarFloat("to" + nr, 0)));
        }
        _analyseUid = setup.GetString("analyseUid");
        _factorIndex = setup.GetScalarInt("factorIndex", 0);
        RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor));
    }

    public override List<(string, int)> GetInputAnalyseProperty()
    {
        const int count = 1;
        var propertyFactors = new List<(string, int)>(count);
        CollectionsMarshal.SetCount(propertyFactors, count);
        var propertyFactorsSpan = CollectionsMarshal.AsSpan(propertyFactors);
        // The single dependency is row _factorIndex of the analysis with Uid _analyseUid.
        propertyFactorsSpan[0] = new (_analyseUid, _factorIndex);
        return propertyFactors;
    }

    protected override RtFrame PreProcessingFrame(RtFrameStack frameStack)
    {
        // Input comes from the other analysis's model frame, not from a spectral frame.
        return frameStack.ModelFrame(_analyseUid);
    }

    /// <summary>
    /// Nothing is copied into the input frame, because the prediction is read in place.
    /// </summary>
    protected override bool ShouldCopyIntoFrame => false;

    protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
    {
        Matrix<float> prediction = preProcessingFrame.GetFloatMatrix(blockInfo.Block).Matrix;
        Matrix<float> classification = resultFrame.GetFloatMatrix(blockInfo.Block).Matrix;
        for (int i = 0; i < prediction.ColumnCount; i++)
        {
            // Class 0 means the value fell in no slice.
            int componentMax = 0;
            float value = prediction[_factorIndex, i];
            for (int j = 0; j < Slices.Count; j++)
            {
                DataSlices slice = Slices[j];
                // The first matching slice wins. With slices [0,1) and [1,2), a value of 1.0 gives
                // class 2, and 2.0 or NaN gives class 0.
                if (value >= slice.From && value < slice.To)
                {
                    componentMax = j + 1;
                    break;
                }
            }
            classification[0,i] = componentMax;
        }
    }

    protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
    {
        var bandNames = new List<string>();
        foreach (var model in modelParameter.Models)
        {
            bandNames.Add(model.Name);
        }
        return bandNames;
    }
    public record DataSlices(float From, float To);
}
