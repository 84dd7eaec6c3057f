/*
 * Text parameter, defaulting to "0", that holds the id of a sibling descriptor node and can
 * resolve it back to that node.
 */
using System;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary;

public class IdParameter(string name = "id") : Parameter.TextParameter(name, "0")
{
    /// <summary>
    /// A DescriptorTreeNode stores its Id through the base setter and returns true. A string is
    /// assigned to Id but returns false, and any other value is ignored.
    /// </summary>
    public override bool SetValue(object value)
    {
        if (value is DescriptorTreeNode nd)
        {
            base.SetValue(nd.Id);
            return true;
        }

        if (value is string id)
        {
            Id = id;
        }
        return false;
    }

    public string Id 
    {
        get => ValueStr;
        set => ValueStr = value;
    }
    
    public override object ValueObj => Id;

    public DescriptorTreeNode GetNodeOrThrow(FunctionTreeNode node)
    {
        var nd = GetNode(node);
        if (nd != null) return nd;
        throw new Exception($"Cannot find node with id: {Id}");
    }
    
    /// <summary>
    /// Matches Id against the siblings returned by GetSiblingNodes(false) and returns the first
    /// match, or null. GetNodeOrThrow turns null into an exception.
    /// </summary>
    public DescriptorTreeNode GetNode(FunctionTreeNode node)
    {
        var idCopy = Id;
        foreach (var n in node.GetSiblingNodes(false))
        {
            if (n.Id.Equals(idCopy))
            {
                return n;
            }
        }

        return null;
    }
}
