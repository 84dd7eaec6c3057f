/*
 * Descriptor named ModelData with a single output, value, whose Perform ignores all its inputs and
 * always returns a one-element array holding zero; Info creates it by that name.
 */
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model
{
  public sealed class ModelDataDescriptor : AbstractDescriptor
  {
    public ModelDataDescriptor(AbstractDescriptorInfo info) : base(info)
    {
      AddOutput("value");
    }

    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
      return new float[1];
    }

    public class Info : AbstractDescriptorInfo
    {
      public override AbstractBreezeFunction CreateFunction()
      {
        return new ModelDataDescriptor(this);
      }

      public override string Name => "ModelData";
    }
  }
}
