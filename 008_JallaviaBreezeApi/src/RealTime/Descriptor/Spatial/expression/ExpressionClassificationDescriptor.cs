/*
 * Descriptor that classifies each sample with a category expression over the analysis's category
 * factor. Init configures the expression and lets it report which band indices it reads. Optimize
 * hands the expression the remapped indices, and Perform evaluates the expression on the sample to
 * get a class index. The object modes follow from that band list and from the expression's units.
 */
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Polynomial;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression;

public class ExpressionClassificationDescriptor : AbstractDescriptor, IExpressionDescriptor
{
    private readonly AnalyseParameter _analyseParameter;

    public ExpressionClassificationDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_analyseParameter = new AnalyseParameter("analyse", null));
        // _transformationParameter is declared further down, but its initializer runs before this
        // constructor body, so the expression receives a live instance; the null second argument
        // passes no id parameter.
        AddParameter(Expression = new CategoryExpressionParameter(_transformationParameter, null));
        AddParameter(_transformationParameter);
        AddOutput("value");
    }

    public override Entry.Analyses.Analyse Analyse => _analyseParameter.Analyse;

    public override Factor Factor(int index)
    {
        return Analyse.CategoryFactor;
    }

    public override bool CalculatePixel => false;

    public override CategoryFactor GetExtraClasses()
    {
        // Extra classes are derived from the analysis's category factor, so Analyse must be set
        // before this is called.
        return Expression.GetExtraClasses((CategoryFactor) Factor(0));
    }

    public CategoryExpressionParameter Expression { get; }
    public class DescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new ExpressionClassificationDescriptor(this);
        }

        public override string Name => "ExpressionClassification";
    }
    private readonly TransformationParameter _transformationParameter = new();

    public override void Init(Entry.Workflows.RtWorkflow workflow, Entry.Workflows.WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // There is no id node or weight vector here, unlike in
        // ExpressionUpdateClassificationDescriptor.
        Expression.Configure((CategoryFactor)Factor(0), null, null);
        // IncIdxArray holds the band indices the expression needs; an empty array means no band is
        // read.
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

    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // No model frames are passed, so the expression works from the sample alone.
        return new float[] { Expression.GetCatClassIndex(sample, null) };
    }

    public override bool ChildDescriptorsAreInput() => true;

    public List<RtPolyNode> GetVariables()
    {
        return Expression.GetVariables();
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        modes.Add(ObjectMode.Radius);
        // The null-conditional check treats a descriptor that was never initialized like one that
        // reads no bands.
        if (IncIdxArray?.Length > 0)
        {
            // Rules that read bands read them from the average profile.
            modes.Add(ObjectMode.Averages);
        }
        SpatialDescriptor.AddModes(modes, Expression.GetUnits());
    }
}
