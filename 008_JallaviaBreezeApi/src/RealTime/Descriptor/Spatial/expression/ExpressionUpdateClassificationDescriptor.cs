/*
 * Descriptor that reclassifies the result of an existing category descriptor, chosen by the id
 * parameter, using a category expression, and can write the new class back over that result. Init
 * resolves the id node and configures the expression with that node's factor, plus its weights
 * when the node is a suitable PLS classifier. It then derives the band indices the expression
 * reads. Perform gathers the model frames for the node's analysis, evaluates the expression, and,
 * when replace is on, overwrites the id node's value on the sample.
 */
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Polynomial;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression;

public sealed class ExpressionUpdateClassificationDescriptor : AbstractDescriptor, IExpressionDescriptor
{
    private readonly IdParameter _idParameter;
    private readonly BoolParameter _replaceParameter;
    private string _replaceId;
    private Analyse _analyse;
    private CategoryFactor _factor;
    private RtModelFrame[] _modelFrames;

    public ExpressionUpdateClassificationDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_idParameter = new IdParameter("id"));
        AddParameter(Expression = new CategoryExpressionParameter(_transformationParameter, _idParameter));
        AddParameter(_transformationParameter);
        AddParameter(_replaceParameter = new BoolParameter("replace", true));
        AddOutput("value");
    }

    /// <summary>
    /// Returns null when the id does not resolve to a node; a node whose factor is not a
    /// CategoryFactor makes the cast throw.
    /// </summary>
    public override Factor Factor(int index)
    {
        var node = _idParameter.GetNode(Node);
        return node == null ? null : (CategoryFactor) node.Factor;
    }

    public IdParameter IdParameter => _idParameter;

    public CategoryExpressionParameter Expression { get; }

    public override CategoryFactor GetExtraClasses()
    {
        return Expression.GetExtraClasses((CategoryFactor) Factor(0));
    }

    public List<RtPolyNode> GetVariables()
    {
        return Expression.GetVariables();
    }
    
    private readonly TransformationParameter _transformationParameter = new();

    public override void Init(Entry.Workflows.RtWorkflow workflow, Entry.Workflows.WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // Unlike Factor, Init requires the id node and throws if the node cannot be found.
        DescriptorTreeNode idNode = _idParameter.GetNodeOrThrow(node);
        _replaceId = idNode.Id;
        _analyse = idNode.Analyse;
        _factor = (CategoryFactor)idNode.Factor;
        Expression.Configure(_factor, idNode, GetWeights(idNode));
        IncIdxArray = Expression.PrepareVariables(workflowInfo.CameraId, node, workflowInfo.BandNames).ToArray();
        if (IncIdxArray.Length > 0 && Expression.Modules.Count > 0)
        {
            // A transformation such as SNV reads the whole profile, so every band is kept.
            IncIdxArray = Enumerable.Range(0, workflowInfo.BandCount.Value).ToArray();
        }
    }

    public override void Optimize(int[] optimizedIncIdxArray)
    {
        Expression.Optimize(optimizedIncIdxArray);
    }

    /// <summary>
    /// Weights come only from a PlsPredClassificationDescriptor whose type is not Object; a null
    /// node, any other function, or an object type gives null.
    /// </summary>
    public static float[] GetWeights(FunctionTreeNode node)
    {
        var descriptorInfo =  (node?.Function as Model.PlsPredClassificationDescriptor); 
        return descriptorInfo != null && !descriptorInfo.Type.Object ? descriptorInfo.Weights : null;
    }

    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // The array from the previous call is passed back in, and the returned array is kept for
        // the next sample.
        _modelFrames = framesAndRefs.Frames.ModelFrameArray(_analyse, _modelFrames);
        int idx = Expression.GetCatClassIndex(sample, _modelFrames);
        // With replace on, anything that later reads the id node's value on this sample sees the
        // new class index instead of the old one.
        if (_replaceParameter.ValueBool)
        {
            sample.DescriptorHolder[_replaceId] = idx;
        }

        return new float[] { idx };
    }

    public override bool ChildDescriptorsAreInput() => true;

    public override bool HasResult(int index)
    {
        // When replacing, the descriptor reports no result of its own, because its value is stored
        // under the id node.
        return !_replaceParameter.ValueBool;
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        modes.Add(ObjectMode.Radius);
        if (IncIdxArray?.Length > 0)
        {
            // Rules that read bands read them from the average profile.
            modes.Add(ObjectMode.Averages);
        }
        SpatialDescriptor.AddModes(modes, Expression.GetUnits());
    }

    public class DescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new ExpressionUpdateClassificationDescriptor(this);
        }

        public override string Name => "ExpressionUpdateClassification";
    }
}
