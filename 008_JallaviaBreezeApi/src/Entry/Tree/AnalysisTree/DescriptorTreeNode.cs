using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;

/// <summary>
/// Tree node of a descriptor. The descriptor's output at Index is stored in the sample's
/// DescriptorHolder under this node's Id.
/// </summary>
public class DescriptorTreeNode : FunctionTreeNodeWithId
{
    /// <summary>
    /// A descriptor placed under another descriptor belongs to that descriptor's hierarchy.
    /// </summary>
    public bool HieararchyClassificationDescriptor => Parent is DescriptorTreeNode;

    public void AddObjectModes(ObjectModes modes)
    {
        Function.AddObjectModes(modes, Index);
        AddNodeObjectModes(modes);
    }

    public override void CalculateDescriptors(Dictionary<AbstractBreezeFunction, float[]> resultHashMap, Sample sample,
        RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var descriptor = (AbstractDescriptor)Function;
        // Descriptors that read their child descriptors get them computed first.
        if (descriptor.ChildDescriptorsAreInput())
            base.CalculateDescriptors(resultHashMap, sample, framesAndRefs, spatialObject);

        if (!resultHashMap.TryGetValue(Function, out var result))
        {
            result = descriptor.Perform(this, sample, framesAndRefs, spatialObject);
            resultHashMap[Function] = result;
        }
        sample.DescriptorHolder[Id] = result != null && Index < result.Length ? result[Index] : float.NaN;

        if (!descriptor.ChildDescriptorsAreInput())
            base.CalculateDescriptors(resultHashMap, sample, framesAndRefs, spatialObject);
    }
}
