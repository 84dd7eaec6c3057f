/*
 * Classifies a sample in two ways. It runs the sample's profile through a model holder built in
 * Init. It also scores the spatial object's pixels with a PixelClassification over the analyse's
 * category factor. Perform returns the pixel score first, and then the model output's second-row
 * value, or 0 when the output has a single row. CleanUp releases the holder, so Init must run
 * before the next Perform.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using static Jallavia.Breeze.Api.Entry.Analyses.Analyse;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using static Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.TransformationParameter;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Unmixing;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

public class SpectralAngleMapperDescriptor : AbstractDescriptor, RtOptimizer.IModelHolderDescriptor, ITransformationParameter
{
    public class Info : AbstractDescriptorInfo
    {
        public override string Name => "SamDescriptor";

        public override AbstractBreezeFunction CreateFunction()
        {
            return new SpectralAngleMapperDescriptor(this);
        }
    }

    /// <summary>
    /// Bound to this descriptor and the source of Analyse; Init validates it before anything uses
    /// the analyse.
    /// </summary>
    private readonly MembersSetting _setting;
    private float[] _factorValues;
    private PixelClassification _pixelClassification;

    private readonly TransformationParameter _transformationParameter;
    private readonly TextParameter _weightParameter;
    /// <summary>
    /// Category groups from the category factor, handed to each pixel classification.
    /// </summary>
    private int[][] _group;

    public override Analyse Analyse => _setting.Analyse();
    /// <summary>
    /// Set in Init and cleared in CleanUp.
    /// </summary>
    public RtModuleHolder ModelHolder { get; set; }

    public override Factor Factor(int index)
    {
        return Analyse.CategoryFactor;
    }

    public SpectralAngleMapperDescriptor(AbstractBreezeFunctionInfo info)
        : base(info)
    {
        _setting = new MembersSetting(this);
        AddParameter(new TextParameter("threshold", "0.1"));
        AddParameter(new TextParameter("thresholds", ""));
        AddParameter(_weightParameter = new TextParameter("weight", "1"));
        AddParameter(_transformationParameter = new TransformationParameter());
        AddParameter(new BoolParameter("rule", false));
        AddParameter(new TextParameter("smooth", ""));
        AddOutput("type");
        AddOutput("value");
    }

    public IList<IRtModule> Modules(int blocks)
    {
        // Module building is passed on to the transformation parameter, which turns blocks into
        // modules.
        return _transformationParameter.Modules(blocks);
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _setting.Validate();
        // The holder passed in is cast to RtModelModuleHolder, so any other holder type throws
        // here.
        ModelHolder = RtWorkflowHelper.CreateModelModuleHolderObject(Analyse, node, (RtModelModuleHolder)holder);
        // Weights come from the "weight" parameter, whose default text is "1".
        _factorValues = _weightParameter.Values;
        // Built once with the weights and category factor, then reused on each Perform.
        _pixelClassification = new PixelClassification(Analyse, Analyse.CategoryFactor, _factorValues, false);
        _group = GroupedClassificationHelper.GetGroups(Analyse.CategoryFactor);
    }

    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // The frame is built from the sample's stored profile, limited to this descriptor's band
        // names, not from the live frames.
        var rtFrame = sample.SamplePath.CreateRtFrameFromProfile(BandNames);
        FloatMatrix value = ModelHolder.ApplyAndReturnOutsideOfHolderHierarchy(rtFrame);
        float pixelValue = _pixelClassification.Analyse(framesAndRefs, spatialObject, _group);
        // For example, a one-row output gives [pixelValue, 0]; with two or more rows the second
        // value is the entry at row 1, column 0.
        return value.Rows == 1 ? [pixelValue, 0f] : [pixelValue, value.Get(1, 0)];
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        modes.Add(ObjectMode.Averages);
    }

    public override bool HasResult(int index)
    {
        return true;
    }

    public override bool HasThumbnail(int index)
    {
        return true;
    }

    public override void CleanUp()
    {
        base.CleanUp();
        ModelHolder?.CleanUp();
        // Dropping the reference after CleanUp lets the null-conditional call skip it if CleanUp
        // runs again.
        ModelHolder = null;
    }
}
