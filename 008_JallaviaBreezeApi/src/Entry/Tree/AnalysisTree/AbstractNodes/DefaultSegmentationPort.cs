using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.AbstractNodes;

/// <summary>
/// The function behind a segmentation port: it does no work itself, the port only groups the steps
/// that run on the objects of one class.
/// </summary>
public class DefaultSegmentationPort(AbstractBreezeFunctionInfo info) : AbstractBreezeFunction(info)
{
    public class Info : AbstractBreezeFunctionInfo
    {
        public override FunctionType Type() => FunctionType.Segmentation;

        public override AbstractBreezeFunction CreateFunction() => new DefaultSegmentationPort(this);

        public override string Name => "DefaultSegmentationPort";

        public override FunctionTreeNode CreateNode() => new SegmentationPort();
    }
}
