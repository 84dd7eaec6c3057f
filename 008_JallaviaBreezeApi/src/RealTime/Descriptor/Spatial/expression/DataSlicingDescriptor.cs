/*
 * Descriptor that maps another descriptor's value to a slice number, using the slice ranges held
 * by the data-slicing module holder. Init reads the id node and the holder's slice list. Perform
 * then looks up the value on each sample and returns the matching slice as a class index of the
 * analysis's category factor.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression;

public class DataSlicingDescriptor : AbstractDescriptor
{
    private readonly AnalyseParameter _analyseParameter;
    private readonly PropertyFactorParameter _idParameter;
    private PixelClassification _pixelClassification;
    private string _nodeUid;
    private List<RtDataSlicingClassificationModuleHolder.DataSlices> _slices;

    public DataSlicingDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_analyseParameter = new AnalyseParameter("analyse", null));
        AddParameter(_idParameter = new PropertyFactorParameter("id"));
        AddParameter(new TextParameter("dataslicing", ""));
        AddOutput("value");
    }

    public override Entry.Analyses.Analyse Analyse => _analyseParameter.Analyse;

    public override Factor Factor(int index)
    {
        return Analyse.CategoryFactor;
    }

    public override bool CalculatePixel => true;

    public override void Init(Entry.Workflows.RtWorkflow workflow, Entry.Workflows.WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _pixelClassification = new PixelClassification(Analyse, Analyse.CategoryFactor, new[] { 1.0f }, true);
        _nodeUid = _idParameter.Node;
        // Holder must be an RtDataSlicingClassificationModuleHolder; any other holder makes this
        // cast throw.
        _slices = ((RtDataSlicingClassificationModuleHolder) Holder).Slices;
    }

    public class DescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new DataSlicingDescriptor(this);
        }

        public override string Name => "DataSlicing";
    }

    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // Reads the id descriptor's value from the sample's descriptor holder, using that node's
        // id.
        float value = sample.DescriptorHolder[_nodeUid];
        float result = 0;
        // Slices are searched in list order, with From inclusive and To exclusive, and the first
        // match wins. With slices [0,10) and [10,20), a value of 10 gives 2 and a value of 25
        // gives 0, so 0 means no slice matched and i+1 keeps results 1-based.
        for (int i = 0; i < _slices.Count; i++)
        {
            var slice = _slices[i];
            if (value >= slice.From && value < slice.To)
            {
                result = i + 1;
                break;
            }
        }
        return new [] {result};
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        modes.Add(ObjectMode.Radius);
    }
}
