using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// Info of a descriptor: its nodes are descriptor tree nodes.
/// </summary>
public abstract class AbstractDescriptorInfo : AbstractBreezeFunctionInfo
{
    public override FunctionType Type() => FunctionType.Descriptor;

    public override FunctionTreeNode CreateNode() => new DescriptorTreeNode();
}
