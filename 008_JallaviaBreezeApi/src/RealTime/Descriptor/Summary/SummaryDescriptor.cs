/*
 * Combines one named descriptor value across a sample's direct children using the selected summary
 * operation. The fold starts from the first child's value and applies op.Perform with each
 * following child in order. Average then divides by the child count. When "percent" is on and the
 * sample has a spatial object, the result is divided by pixel count times resolution squared.
 */
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary;

public class SummaryDescriptor : AbstractDescriptor
{
    private readonly IdParameter _idParameter;
    private readonly SummaryParameter _summaryParameter;
    private readonly BoolParameter _percentParameter;


    public class DescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new SummaryDescriptor(this);

        // The name of the function, what will be display in the editor
        public override string Name => "Summary";
    }

    public SummaryDescriptor(AbstractBreezeFunctionInfo info) : base(info)
    {
        AddParameter(_idParameter = new IdParameter("id"));
        AddParameter(_summaryParameter = new SummaryParameter());
        AddParameter(_percentParameter = new BoolParameter("percent", false));
        AddOutput("value");
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // Get what descriptor id to use
        var id = _idParameter.Id;
        var op = _summaryParameter.Op;
        // Get sample
        var samples = sample.ChildList;
        // With no children there is nothing to fold, so the output is 0.
        if (samples.Count == 0) { return [0]; }

        var value = GetValue(samples[0], id);
        for (var i = 1; i < samples.Count; i++)
        {
            var s = samples[i];
            value = op.Perform(value, GetValue(s, id));
        }

        if (op.Equals(SummaryParameter.Summary.Average))
        {
            // For example, a folded value of 12 over 3 children becomes 4.
            value = value / samples.Count;
        }

        if (!_percentParameter.ValueBool)
        {
            return [value];
        }
        
        var spObj = sample.SpatialObject;
        if (spObj == null)
        {
            return [value];
        }
        
        var res = spObj.Resolution;
        // For example, 100 pixels at resolution 0.5 divide the value by 25.
        value /= spObj.PixelCount * res * res; 
        return [value];
    }

    /// Private helper function to get the parameter value of the "child" of parent (the entry).
    private static float GetValue(Sample sample, string id)
    {
        // Reads the child's stored value for the given descriptor id.
        var dh = sample.DescriptorHolder;
        return dh[id];
    }
}
