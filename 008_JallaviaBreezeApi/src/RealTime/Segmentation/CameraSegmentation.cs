using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

/// <summary>
/// Keeps the steps below it for one camera ("camera" = camera id, -1 = every camera): on other
/// cameras the node and its subtree are left out. The whole area is its one object.
/// </summary>
public class CameraSegmentation : AbstractSegmentation
{
    public class Info : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new CameraSegmentation(this);

        public override string Name => "CameraSegmentation";
    }

    private readonly NumberParameter _cameraParameter;

    public CameraSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_cameraParameter = new NumberParameter("camera", -1));
        AddOutput("value");
    }

    public bool Support(WorkflowInfo workflowInfo)
    {
        var camera = _cameraParameter.GetValueInt();
        return camera < 0 || camera == workflowInfo.CameraId;
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        return [baseArea];
    }
}
