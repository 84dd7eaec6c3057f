/*
 * Describes a kind of tree function: its name and category, and factories for matching function
 * instances and tree nodes.
 */
namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

public abstract class AbstractBreezeFunctionInfo
{
    public enum FunctionType
    {
        Segmentation,
        Descriptor,
        Action,
        Evaluate
    }

    public abstract FunctionType Type();

    public abstract AbstractBreezeFunction CreateFunction();

    public abstract string Name { get; }

    public abstract FunctionTreeNode CreateNode();
}
