/*
 * Passes the given base area through unchanged as the only result when the current measurement's
 * group name equals the "group" text parameter, and returns an empty list otherwise.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public class GroupSegmentation : AbstractSegmentation
{
    
    public class Info : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new GroupSegmentation(this);
        }

        public override string Name => "GroupSegmentation";
    }
    
    private string groupParameter;

    public GroupSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(new TextParameter("group", "Group"));
        AddOutput("value");
    }

    public override void Init(RtWorkflow rtWorkflow, WorkflowInfo workflowInfo, Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(rtWorkflow, workflowInfo, node, holder);
        // The group name is read once here, so Init must run before Perform, and changes to the
        // parameter made after Init are not seen.
        this.groupParameter = GetParameterByName("group").ValueStr;
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        SpatialObjectList list = new SpatialObjectList();
        var group = framesAndRefs.Measurement?.Group;
        // A missing measurement or group gives an empty list; string.Equals compares ordinally, so
        // the name match is case-sensitive.
        if (group != null && groupParameter.Equals(group.Name))
        {
            list.Add(baseArea);
        }

        return list;
    }
}
