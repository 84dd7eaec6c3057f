using System.Xml;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Factors;

/// <summary>
/// The category and property factors of a workflow or analysis, read from and written to its
/// "variables" element.
/// </summary>
public class FactorHolder
{
    public CategoryList CategoryFactors { get; }

    public PropertyList PropertyFactors { get; }

    public FactorHolder()
    {
        CategoryFactors = new CategoryList(this);
        PropertyFactors = new PropertyList(this);
    }

    /// <summary>
    /// Reads the children of a "variables" element: "qualitative" ones as category factors, the
    /// others ("quantitative") as property factors.
    /// </summary>
    public void ParseVariables(XmlNode variablesNode)
    {
        foreach (XmlNode node in variablesNode.ChildNodes)
        {
            if (node.NodeType != XmlNodeType.Element) continue;
            if (node.Name.EqualsIgnoreCase(CategoryFactor.XmlNodeName))
                CategoryFactors.Add(CategoryFactor.AddCategoryFactor(node));
            else
                PropertyFactors.Add(PropertyList.ParsePropertyFactor(node));
        }
    }

    /// <summary>
    /// Adds a "variables" element with every factor to the root.
    /// </summary>
    public void AddVariableDef(XmlElement root, bool incAdded)
    {
        var variables = root.AddElement("variables");
        foreach (var factor in CategoryFactors)
            factor.Save(variables, incAdded);
        foreach (var factor in PropertyFactors)
            factor.Save(variables, incAdded);
    }

    public bool FactorExistsByUid(string uid) =>
        GetFactorByUid(uid, CategoryFactors) != null || GetFactorByUid(uid, PropertyFactors) != null;

    /// <summary>
    /// Position of the factor within its own list (categories or properties), -1 if absent.
    /// </summary>
    public int GetFactorIndex(Factor factor) =>
        factor is CategoryFactor ? CategoryFactors.IndexOf(factor) : PropertyFactors.IndexOf(factor);

    /// <summary>
    /// The category or property factor with this uid, null if none.
    /// </summary>
    public Factor GetFactorByUid(string uid) =>
        GetFactorByUid(uid, CategoryFactors) ?? GetFactorByUid(uid, PropertyFactors);

    public static Factor GetFactorByUid(string uid, IEnumerable<Factor> factors) =>
        uid == null ? null : factors.FirstOrDefault(f => uid.Equals(f.Uid));

    public static Factor GetFactorByOrigUid(string uid, IEnumerable<Factor> factors) =>
        uid == null ? null : factors.FirstOrDefault(f => uid.Equals(f.OrigUidOrUid));

    public static Factor GetFactorByName(string name, IEnumerable<Factor> factors) =>
        name == null ? null : factors.FirstOrDefault(f => name.EqualsIgnoreCase(f.Name));

    /// <summary>
    /// Matches names with spaces removed on both sides, ignoring case.
    /// </summary>
    public static Factor GetFactorByNameRemoveSpace(string name, IEnumerable<Factor> factors) =>
        name == null ? null : factors.FirstOrDefault(f => StringHelper.RemoveSpace(name).EqualsIgnoreCase(StringHelper.RemoveSpace(f.Name)));
}
