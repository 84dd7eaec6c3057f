using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

/// <summary>
/// Info of a segmentation: its nodes are segmentation nodes.
/// </summary>
public abstract class AbstractSegmentationInfo : AbstractBreezeFunctionInfo
{
    public override FunctionType Type() => FunctionType.Segmentation;

    public override FunctionTreeNode CreateNode() => new SegmentationNode();
}
