/*
 * Outputs three indices: the sample's root, the sample itself and its parent.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary;

public class UniqueIdDescriptor : AbstractDescriptor
{
    public class DescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new UniqueIdDescriptor(this);

        // The name of the function, what will be display in the editor
        public override string Name => "UniqueId";
    }

    public UniqueIdDescriptor(AbstractBreezeFunctionInfo info) : base(info)
    {
        AddOutput("measurementId");
        AddOutput("sampleId");
        AddOutput("parentId");
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var root = sample.Root().Index;
        var par = sample.Parent;
        return
        [
            root,
            sample.Index,
            par?.Index ?? root
        ];
    }
}
