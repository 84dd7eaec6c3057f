/*
 * Computes one quantification value per pixel by evaluating a function expression on the
 * pretreated input, only for pixels that segmentation marks as inside the sample. Init prepares
 * one FunctionExpression per worker thread. PoolNewFrame binds segmentation to the chunk and then
 * pools the model frame, which ApplyLocal fills through the flat data array of each block. The
 * single real-time variable is tied to the first property factor.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using static Jallavia.Breeze.Api.RealTime.Descriptor.FunctionDescriptor;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtExpressionModuleHolder : RtModelModuleHolder
{
    private readonly RtModelFramePool _framePool;
    private readonly SegmentationList _segmentations;
    /// <summary>
    /// This is indexed by worker thread and filled by Init; a null entry makes ApplyLocal leave the
    /// block unchanged when pixels are inside the sample.
    /// </summary>
    private readonly FunctionExpression[] _expressions;

    public RtExpressionModuleHolder(Analyse analyse, IList<IRtModule> pretreatments, RtModelParameters modelParameter, BandCount frameRows, 
        LineWidth frameColumns, BandNames rowsBandNames, int threads, int blocks, SegmentationList segmentations) : base(analyse, modelParameter, frameRows, frameColumns, rowsBandNames, blocks, segmentations)
    {
        _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames, RtModelFrame.ModelFrameType.Quantification, 300);
        _segmentations = segmentations;
        _expressions = new FunctionExpression[threads];
        PreProcessingModules.AddRange(pretreatments);
        // The variable uses the first property factor with index 0, which matches the single value
        // written per pixel.
        RealtimeVariables.Add(new RtVariable(this, (PropertyFactor)analyse.PropertyFactors[0], 0));
    }

    public void Init(string expression, RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node)
    {
        for (int i = 0; i < _expressions.Length; i++)
        {
            FunctionExpressionParameter functionExpressionParameter = new FunctionExpressionParameter();
            functionExpressionParameter.Set(expression);
            // Unlike the classification variant, preparation also receives the real-time workflow.
            functionExpressionParameter.Prepare(workflow, workflowInfo, node);
            _expressions[i] = functionExpressionParameter.Expression;
        }
    }

    public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
    {
        // Segmentation has to see this chunk's frames before ApplyLocal asks which pixels are
        // inside the sample.
        _segmentations.SetFrame(frameStack, chunk);
        frameStack.AddModelFrame(_framePool.Frame(chunk));
    }

    public override void CleanUp()
    {
        base.CleanUp();
        _framePool.CleanUp();
    }

    protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
    {
        int thread = blockInfo.Thread;
        int block = blockInfo.Block;
        SegmentationList.SegmentationBlock segmentationBlock = _segmentations.IsWithinSample(preProcessingFrame, blockInfo.Chunk, thread, block);
        // This is the block's backing array; index i holds the value for pixel column i.
        float[] result = resultFrame.GetFloatMatrix(block).Data;
        if (segmentationBlock.NumberWithin > 0)
        {
            FloatMatrix matrix = preProcessingFrame.GetFloatMatrix(block);
            // Pretreatments only run when at least one pixel is inside the sample, since otherwise
            // the block is just cleared.
            for (int i = 0; i < PreProcessingModules.Count; i++) PreProcessingModules[i].Apply(matrix, block);
            var x = matrix.Matrix;
            var functionExpression = _expressions[thread];
            if (functionExpression != null)
            {
                // The expression is bound to this chunk's frame stack and block before evaluation.
                functionExpression.SetFrameStack(blockInfo.FrameStack, block);
                for (int i = 0; i < x.ColumnCount; i++)
                {
                    // Pixels outside the sample are set to zero.
                    if (segmentationBlock.WithinArray[i]) result[i] = functionExpression.Evaluate(x, i);
                    else result[i] = 0f;
                }
            }
        }
        else Array.Clear(result);
    }

    protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
    {
        var bandNames = new List<string>();
        // There is one band per property factor, named "{analyseUid}_{factorUid}".
        foreach (PropertyFactor propertyFactor in analyse.PropertyFactors)
        {
            bandNames.Add(analyse.Uid + "_" + propertyFactor.Uid);
        }
        return bandNames;
    }
}
