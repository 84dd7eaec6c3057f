using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// Has no logic of its own; all behaviour comes from FunctionDescriptor under the editor name
/// VegetationIndex.
/// </summary>
public class VegetationIndexDescriptor : FunctionDescriptor
{
    public class DescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new VegetationIndexDescriptor(this);

        // The name of the function, what will be display in the editor
        public override string Name => "VegetationIndex";
    }

    public VegetationIndexDescriptor(AbstractDescriptorInfo info) : base(info) { }
}
