/*
 * Shared info base for actions: every action's info builds an ActionNode and reports the Action
 * function type.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.RealTime.Action;

public abstract class AbstractActionInfo : AbstractBreezeFunctionInfo
{
    public override FunctionTreeNode CreateNode()
    {
        return new ActionNode();
    }
    
    public override FunctionType Type()
    {
        return FunctionType.Action;
    }
}
