/*
 * Outputs the id of the descriptor tree node as a single float, converted with ToNumberFloat. The
 * value depends only on the node and not on the sample, frames or spatial object, so every sample
 * gets the same result.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary;

public class IdForTestDescriptor : AbstractDescriptor
{
    public class DescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new IdForTestDescriptor(this);

        // The name of the function, what will be display in the editor
        public override string Name => "IdForTest";
    }

    public IdForTestDescriptor(AbstractBreezeFunctionInfo info) : base(info)
    {
        AddOutput("value");
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        return [node.Id.ToNumberFloat()];
    }

}
