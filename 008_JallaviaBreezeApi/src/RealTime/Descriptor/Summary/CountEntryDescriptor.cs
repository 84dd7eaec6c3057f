/*
 * Counts the entries below a sample, down to a configured depth, and can restrict the first level
 * to children of one segmentation. Init must run before Perform, because it reads the depth and
 * resolves the segmentation node that Perform passes into CountRecursive. If no segmentation with
 * the configured id is found, the node stays null and no child is filtered out.
 */
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary;

public class CountEntryDescriptor : AbstractDescriptor
{
    /// <summary>
    /// Set by Init; when null, CountRecursive counts children of every segmentation.
    /// </summary>
    private SegmentationNode _segNode = null;
    private readonly IdParameter idParameter;
    private readonly NumberParameter depthParameter;
    private int _depth = 1;
    public class DescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new CountEntryDescriptor(this);

        // The name of the function, what will be display in the editor
        public override string Name => "CountEntry";
    }

    public CountEntryDescriptor(AbstractBreezeFunctionInfo info) : base(info)
    {
         AddParameter(idParameter = new IdParameter("id"));
        AddParameter(depthParameter = new NumberParameter("depth", 1));
        AddOutput("count");
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        // We need to call the base class to setup basic stuff
        base.Init(workflow, workflowInfo, node, holder);
        _depth = depthParameter.ValueInt;
        _segNode = GetSegmentationById(node, idParameter.Id);
    }

    /// <summary>
    /// Looks among the children of the enclosing segmentation and returns the first segmentation
    /// whose Id matches, or null when there is no enclosing segmentation or no match.
    /// </summary>
    private static SegmentationNode GetSegmentationById(FunctionTreeNode node, string id)
    {
        var parent = SegmentationNode.ParentSegmentationNode(node);
        if (parent != null)
        {
            var childList = parent.ChildList;
            // For a segmentation parent, the candidates are the children of its default port
            // rather than its direct children.
            if (parent is SegmentationNode seg)
                childList = seg.GetDefaultPort().ChildList;
            foreach (var n in childList)
            {
                if (n is SegmentationNode sn && sn.Id.Equals(id))
                    return sn;
            }
        }
        return null;
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        return [CountRecursive(sample, 1, _segNode)];
    }
    /// <summary>
    /// Returns 1 once curdepth passes _depth, so only nodes one level beyond the depth are counted,
    /// and a childless entry at or above it adds 0. For example, with depth 1 and 3 children of
    /// which 2 match the segmentation, each match recurses at depth 2 and returns 1, giving 2. With
    /// depth 0 the result is always 1.
    /// </summary>
    private int CountRecursive(ObjectWithChildren<Sample> entry, int curdepth, SegmentationNode segNode)
    {
        if (curdepth > _depth)
        {
            return 1;
        }
        var count = 0;
        foreach (var s in entry.ChildList)
        {
            if (segNode != null &&  segNode.Id != s.SegmentationId)
                continue;
            // Null is passed down, so the segmentation filter applies only to the first level.
            count += CountRecursive(s, curdepth + 1, null);
        }
        return count;
    }
}
