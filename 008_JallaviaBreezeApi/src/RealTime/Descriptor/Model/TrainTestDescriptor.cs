/*
 * Descriptor registered as "TrainTest" with a single output, "value". It has no parameters and
 * keeps no state, and its Perform ignores the node, sample, frames and spatial object it is given,
 * so calls are independent of each other and of their order.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model
{
    public sealed class TrainTestDescriptor : AbstractDescriptor
    {
        public class Info : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new TrainTestDescriptor(this);
            }

            public override string Name
            {
                get
                {
                    return "TrainTest";
                }
            }
        }

        public TrainTestDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            AddOutput("value");
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample,
            RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            // Always returns a single 0, the default of a new one-element float array.
            return new float[1];
        }
    }
}
