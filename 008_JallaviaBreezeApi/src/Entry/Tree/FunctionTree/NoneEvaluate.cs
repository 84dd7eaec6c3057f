namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

/// <summary>
/// The root function of an evaluation graph ("None"): it does nothing itself, its children are
/// the segmentations, descriptors and actions run on the whole measurement.
/// </summary>
public class NoneEvaluate(AbstractBreezeFunctionInfo info) : AbstractBreezeFunction(info)
{
    public class Function : AbstractBreezeFunctionInfo
    {
        public override FunctionType Type() => FunctionType.Evaluate;

        public override AbstractBreezeFunction CreateFunction() => new NoneEvaluate(this);

        public override string Name => "None";

        public override FunctionTreeNode CreateNode() => new FunctionTreeNode();
    }
}
