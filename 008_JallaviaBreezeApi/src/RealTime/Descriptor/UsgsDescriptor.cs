/*
 * Runs a classification analysis for each sample and outputs the class, a value from the model
 * holder and the median value of each rule output. Init requires an RtUsgsModuleHolder and builds
 * the model holder, the pixel classifier, the class groups and the rule output indices. Perform
 * turns the sample's path profile into a frame, applies the holder to it, then classifies the
 * object's pixels. CleanUp releases the model holder and clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using static Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.TransformationParameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

public class UsgsDescriptor : AbstractDescriptor, RtOptimizer.IModelHolderDescriptor, ITransformationParameter
{
    public override Analyse Analyse => _analyseParameter.Analyse;
    public RtModuleHolder ModelHolder { get; set; }
    private PixelClassification _pixelClassification;
    private int[][] _group;

    public class DescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new UsgsDescriptor(this);
        
        public override string Name => "UsgsDescriptor";
    }
    
    
    private readonly AnalyseParameter _analyseParameter;
    private readonly TransformationParameter _transformationParameter;
    private readonly BoolParameter _showAverageParameter;
    private readonly TextParameter _rulesOutputParameter;
    private int[] _ruleOutputIndicies;

    public UsgsDescriptor(AbstractBreezeFunctionInfo info) : base(info)
    {
        // These parameters are registered for the editor without being kept in fields here.
        AddParameter(new FileParameter("library", ""));
        AddParameter(_analyseParameter = new AnalyseParameter("analyse", [Analyse.ModelType.Classification]));
        AddParameter(new BoolParameter("rule", false));
        AddParameter(_showAverageParameter = new BoolParameter("average", false));
        AddParameter(new BoolParameter("saveall", false));
        AddParameter(_transformationParameter = new TransformationParameter());
        AddParameter(new TextParameter("smooth", ""));
        AddParameter(_rulesOutputParameter = new TextParameter("ruleOutput", ""));
        AddOutput("type");
        AddOutput("depth");
    }

    /// <summary>
    /// Delegates to the transformation parameter with the given block count.
    /// </summary>
    public IList<IRtModule> Modules(int blocks) => _transformationParameter.Modules(blocks);
    
    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        // We need to call the base class to setup basic stuff
        base.Init(workflow, workflowInfo, node, holder);
        var newHolder = (RtUsgsModuleHolder) holder;
        ModelHolder = RtWorkflowHelper.CreateModelModuleHolderObject(Analyse, node, newHolder);
        _pixelClassification = new PixelClassification(Analyse, Analyse.CategoryFactor, [1], true);
        _group = GroupedClassificationHelper.GetGroups(Analyse.CategoryFactor);
        // Rule outputs start at index 2, e.g. 3 rule outputs give [2, 3, 4].
        _ruleOutputIndicies = Enumerable.Range(2, newHolder.NumberOfRuleImageOutputs).ToArray();
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var frame = sample.SamplePath.CreateRtFrameFromProfile(BandNames);
        // The holder is applied outside its holder hierarchy.
        var statValues = ModelHolder.ApplyAndReturnOutsideOfHolderHierarchy(frame);
        var (cls, rules) = _pixelClassification.AnalyseAndGetMedianValues(_ruleOutputIndicies, framesAndRefs, spatialObject, _group);
        // Output order: the class first ("type"), then the holder value at (1, 0) ("depth"), then
        // one median per rule output.
        return new[]{cls}.Concat([statValues.Get(1, 0)]).Concat(rules).ToArray();
    }
    
    public override void AddObjectModes(ISet<ObjectMode> modes, int index) => modes.Add(ObjectMode.Averages);

    /// <summary>
    /// Whether a result is shown depends only on the "average" parameter, whatever the index.
    /// </summary>
    public override bool HasResult(int index) => _showAverageParameter.ValueBool;
    public override bool HasThumbnail(int index) => true;
    public override void CleanUp()
    {
        base.CleanUp();
        ModelHolder?.CleanUp();
        // Cleared after cleanup so the holder is not used again.
        ModelHolder = null;
    }
}
