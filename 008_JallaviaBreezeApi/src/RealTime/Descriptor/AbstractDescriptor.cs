using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// A function that computes values (one per output) for a sample.
/// </summary>
public abstract class AbstractDescriptor(AbstractBreezeFunctionInfo info) : AbstractBreezeFunction(info)
{
    public abstract float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject);

    /// <summary>
    /// True when the descriptors under this one are its input, so they are computed before it.
    /// </summary>
    public virtual bool ChildDescriptorsAreInput() => false;
}
