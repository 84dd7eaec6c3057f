/*
 * Holds a class reference as text and resolves it against a CategoryFactor. That factor comes from
 * the descriptor given at construction, or else from the analysis of the node an IdParameter
 * points to. The text is matched as a name, then a uid, then a grouped name, or read as an integer
 * value index. It is read from, and saved as, the text of a named param element.
 */
using System.Xml;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

/// <summary>
/// Names a class of a category, by name or uid. The category comes from the owning descriptor or
/// from the descriptor node an id parameter points at.
/// </summary>
public class ClassParameter : FunctionParameter
{
    private readonly IClassParameterDescriptorInterface _descriptor;
    private readonly IdParameter _idParameter;

    public ClassParameter(string name, string value, IClassParameterDescriptorInterface descriptor)
    {
        Name = name;
        ValueStr = value;
        _descriptor = descriptor;
    }

    public ClassParameter(string name, string value, IdParameter idParameter)
    {
        Name = name;
        ValueStr = value;
        _idParameter = idParameter;
    }

    public override string NodeString => ValueStr;

    public override object ValueObj => ValueStr;

    public CatClass GetCatClass(CategoryFactor factor)
    {
        if (factor == null)
            return null;
        return factor.GetClass(ValueStr) ?? factor.GetClassByUid(ValueStr) ?? factor.GetClassByGroupedName(ValueStr);
    }

    public CatClass GetCatClass(FunctionTreeNode node) => GetCatClass(GetCategoryFactor(node));

    /// <summary>
    /// The value read as a class index of the category.
    /// </summary>
    public CatClass ClassFromCategory(FunctionTreeNode node)
    {
        var factor = GetCategoryFactor(node);
        // Text that is not an integer, such as "A", gives null; "3" asks for the class at value
        // index 3.
        if (factor == null || !int.TryParse(ValueStr, out var index))
            return null;
        return factor.GetClassByValueIdx(index);
    }

    private CategoryFactor GetCategoryFactor(FunctionTreeNode node)
    {
        // Each constructor sets only one of the two sources, so the descriptor is used whenever it
        // was given.
        if (_descriptor != null)
            return _descriptor.GetCategoryFactor(node);
        // A null anywhere along the id, node and analysis chain gives a null factor, which makes
        // both lookups return null.
        return _idParameter?.GetNode(node)?.Analyse?.CategoryFactor;
    }

    public override void Parse(XmlNode node)
    {
        ValueStr = node.InnerText;
    }

    public override XmlElement Save(XmlElement functionElement)
    {
        var xmlElement = XmlParserHelper.AddElement(functionElement, "param");
        XmlParserHelper.SetAttribute(xmlElement, "name", Name);
        xmlElement.InnerText = ValueStr;
        return xmlElement;
    }
}
