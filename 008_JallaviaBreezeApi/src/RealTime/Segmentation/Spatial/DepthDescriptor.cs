/*
 * Reports start, end and length for a sample, using the nearest depth object found by walking from
 * the sample up through its parents. With keepInterval set, the depth object's own stored values
 * are returned. Otherwise the values are scaled to the part of that depth object covered by the
 * sample's own spatial object. When no ancestor carries a depth object, all three outputs are
 * zero.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// Extracts the start and ending positions of a segmentation.
/// </summary>
public class DepthDescriptor: AbstractDescriptor
{
    /// <summary>
    /// Copied into _keepInterval at Init, so later changes apply only after the next Init.
    /// </summary>
    private readonly BoolParameter _keepIntervalParameter = new("keepInterval", true);
    private bool _keepInterval;

    public DepthDescriptor(AbstractBreezeFunctionInfo info) : base(info)
    {
        AddOutput("start");
        AddOutput("end");
        AddOutput("length");
        AddParameter(_keepIntervalParameter);
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);

        _keepInterval = _keepIntervalParameter.ValueBool;
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var segmentation = GetSegmentation(sample);
        if (segmentation != null)
        {
            if (_keepInterval)
            {
                return [(float)segmentation.Start, (float)segmentation.End, (float)segmentation.Length];
            }
            
            // StartEnd returns the stored range when the sample's object is the depth object
            // itself, and otherwise a proportion of it along the depth object's box.
            var (start, end) = segmentation.StartEnd(sample.SpatialObject);
            return [(float) start, (float) end, (float) (end-start)];
        }

        return new float[3];
    }

    /// <summary>
    /// Checks this sample's spatial object, then recurses into the parent, and returns null once
    /// the root's parent is reached.
    /// </summary>
    private static DepthSegmentation.DepthObject GetSegmentation(Sample sample)
    {
        if (sample == null)
        {
            return null;
        }

        if (sample.SpatialObject is DepthSegmentation.DepthObject depthObject)
        {
            return depthObject;
        }

        return GetSegmentation(sample.Parent);
    }

    public new class Info: AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new DepthDescriptor(this);
        }

        public override string Name => "Depth";
    }
}
