/*
 * Classifies pixels by evaluating a user expression on each pixel column of the pretreated input.
 * One SpatialExpression is prepared per worker thread and chosen by the thread index of the block.
 * Init must fill that array before ApplyLocal runs. Each block is pretreated in place, and the
 * expression result is written to row 0 of the model frame. There is one band for each configured
 * model.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using static Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.IntensitySegmentation;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtExpressionClassificationModuleHolder : RtClassificationModelModuleHolder
{
    private readonly SpatialExpression[] _expressions;

    public RtExpressionClassificationModuleHolder(Analyse analyse, IList<IRtModule> pretreatments, RtModelParameters modelParameter, BandCount frameRows, 
        LineWidth frameColumns, BandNames rowsBandNames, int threads, int blocks, SegmentationList segmentations) : base(analyse, modelParameter, frameRows, frameColumns, rowsBandNames, blocks, segmentations)
    {
        // Entries stay null until Init is called.
        _expressions = new SpatialExpression[threads];
        PreProcessingModules.AddRange(pretreatments);
        RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor));
    }

    /// <summary>
    /// The same expression text is prepared once per slot, so each thread evaluates its own
    /// instance.
    /// </summary>
    public void Init(string expression, WorkflowInfo workflowInfo, FunctionTreeNode node)
    {
        for (int i = 0; i < _expressions.Length; i++)
        {
            IntensityExpressionParameter intensityExpressionParameter = new IntensityExpressionParameter();
            intensityExpressionParameter.Set(expression);
            intensityExpressionParameter.Prepare(workflowInfo, node);
            _expressions[i] = intensityExpressionParameter.Expression;
        }
    }

    protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
    {
        FloatMatrix matrix = preProcessingFrame.GetFloatMatrix(blockInfo.Block);
        // Pretreatments change the input block in place and in list order before the expression
        // reads it.
        for (int i = 0; i < PreProcessingModules.Count; i++) PreProcessingModules[i].Apply(matrix, blockInfo.Block);
        SpatialExpression spatialExpression = _expressions[blockInfo.Thread];
        MathNet.Numerics.LinearAlgebra.Matrix<float> res = resultFrame.GetFloatMatrix(blockInfo.Block).Matrix;
        MathNet.Numerics.LinearAlgebra.Matrix<float> x = matrix.Matrix;
        // Every pixel column is evaluated; there is no sample segmentation check here.
        for (int i = 0; i < x.ColumnCount; i++)
        {
            res[0, i] = spatialExpression.Evaluate(x, i);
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
}
