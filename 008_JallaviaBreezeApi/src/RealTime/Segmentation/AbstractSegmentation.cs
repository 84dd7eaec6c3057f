using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

/// <summary>
/// A function that splits an area into objects; each object becomes a child sample, and the steps
/// under the segmentation's default port run on it.
/// </summary>
public abstract class AbstractSegmentation(AbstractSegmentationInfo info) : AbstractBreezeFunction(info)
{
    /// <summary>
    /// Finds the objects inside baseArea (coordinates in the frame stack).
    /// </summary>
    public abstract SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId);

    /// <summary>
    /// Whether pixel i of the realtime frame belongs to an object; a segmentation without its own
    /// pixel rule takes the whole area (and then finds its objects in Perform).
    /// </summary>
    public virtual bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i) => true;

    /// <summary>
    /// Whether an area with or without found objects counts as segmented.
    /// </summary>
    public virtual bool Segmented(bool segmented) => segmented;

    public virtual string AppliesTo => null;

    public virtual RtFrame GetRealtimeFrame(RtFrameStack frameStack) => null;

    public virtual bool IsInverse => false;

    public virtual bool CalculateAverages => ObjectModes.IsAverage;

    public virtual bool SupportSegmentationList() => false;

    /// <summary>
    /// The port aliases: one port per class, the last one is the default port.
    /// </summary>
    public virtual object[] Classes => [Name];

    /// <summary>
    /// What the steps under this segmentation need of each object (border, averages, ...).
    /// </summary>
    public ObjectModes ObjectModes { get; private set; } = new ObjectModes();

    /// <summary>
    /// Collects the object modes of the steps under this segmentation's node.
    /// </summary>
    public void AddObjectModes()
    {
        var modes = new ObjectModes();
        if (Node != null)
            AddObjectModes(Node, modes);
        ObjectModes = modes;
    }

    public virtual void AddObjectModes(FunctionTreeNode node, ISet<ObjectMode> modes)
    {
        var portOrNode = SegmentationNode.GetPortOrNode(node);
        if (portOrNode == null)
            return;
        foreach (var child in portOrNode.ChildList)
        {
            // Descriptors and actions say what they need; segmentations below collect their own.
            if (child is SegmentationNode || child.Function == null)
                continue;
            child.Function.AddObjectModes(modes, child.Index);
            AddObjectModes(child, modes);
        }
    }
}
