using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// A descriptor that runs a trained model, chosen with the "analyse" parameter. Init caches the
/// analyse and its factor, and allocates one result slot per output (or per model row).
/// </summary>
public abstract class AbstractModelDescriptor : AbstractDescriptor
{
    private readonly AnalyseParameter _analyseParameter;

    protected AbstractModelDescriptor(AbstractBreezeFunctionInfo info) : base(info)
    {
        AddParameter(_analyseParameter = new AnalyseParameter("analyse", [ModelType]));
    }

    public abstract Analyse.ModelType ModelType { get; }

    public virtual bool Average => true;

    public override Analyse Analyse
    {
        get => _analyseParameter.Analyse;
        set => _analyseParameter.SetValue(value);
    }

    public override string AnalyseUid => _analyseParameter.ValueStr;

    public Analyse CachedAnalyse { get; private set; }

    public Factor CachedFactor { get; private set; }

    public float[] Result { get; private set; } = [];

    public override string AnalyseUidForHandler(int index) => AnalyseUid;

    /// <summary>
    /// Output 0 is the analyse's category (classification) or first property (quantification).
    /// </summary>
    public override Factor Factor(int index)
    {
        var analyse = Analyse;
        if (analyse == null || index != 0)
            return null;
        return ModelType == Analyse.ModelType.Classification
            ? analyse.CategoryFactor
            : analyse.PropertyFactors.FirstOrDefault();
    }

    public override string GetName(int index)
    {
        var factor = Factor(index);
        return factor != null ? factor.Name : base.GetName(index);
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        CachedAnalyse = Analyse;
        CachedFactor = Factor(0);
        var rows = CachedAnalyse?.FactorList?.Count ?? 0;
        Result = new float[Math.Max(Math.Max(Outputs.Count, rows), 1)];
    }
}
