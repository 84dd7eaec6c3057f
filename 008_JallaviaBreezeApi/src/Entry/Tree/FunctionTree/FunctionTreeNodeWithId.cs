using System.Xml;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

/// <summary>
/// A tree node with an id, written as the "id" attribute; results are stored under it.
/// </summary>
public class FunctionTreeNodeWithId : FunctionTreeNode
{
    public virtual string Id { get; set; } = Guid.NewGuid().ToString();

    public override void Parse(XmlNode node)
    {
        base.Parse(node);
        var id = XmlParserHelper.GetId(node);
        if (!string.IsNullOrEmpty(id))
            Id = id;
    }

    protected override void SaveAttributes(XmlElement element)
    {
        element.SetAttribute("id", Id);
        base.SaveAttributes(element);
    }

    protected override void CopyFrom(FunctionTreeNode other, bool keepUid)
    {
        base.CopyFrom(other, keepUid);
        if (keepUid && other is FunctionTreeNodeWithId withId)
            Id = withId.Id;
    }
}
