using System.Xml;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Factors;

/// <summary>
/// A variable of a project: a category (classes) or a property (a number). In XML it is an element
/// of "variables" named after its kind, with "name", "id" and, for copies, "origId" attributes.
/// </summary>
public abstract class Factor
{
    public string Name { get; set; }

    public string Uid { get; protected set; }

    /// <summary>
    /// Uid of the factor this one was copied from, if any.
    /// </summary>
    public string OrigUid { get; set; }

    public string OrigUidOrUid => OrigUid ?? Uid;

    public float Min { get; set; } = float.NaN;

    public float Max { get; set; } = float.NaN;

    protected Factor(string name, string uid)
    {
        Name = name;
        Uid = uid ?? UniqueUid.UniqueId;
    }

    protected Factor(XmlNamedNodeMap attributes)
    {
        Name = attributes.GetNamedItem("name")?.Value;
        Uid = attributes.GetNamedItem("id")?.Value ?? UniqueUid.UniqueId;
        OrigUid = attributes.GetNamedItem("origId")?.Value;
    }

    public abstract Factor Clone(bool keepUid = false);

    /// <summary>
    /// The sample's value of this factor as text.
    /// </summary>
    public abstract string GetStringValue(Sample sample, int digits);

    /// <summary>
    /// Writes the factor's own content (classes, limits) into its element.
    /// </summary>
    public abstract void AppendXMLSettings(XmlElement element, bool incAdded = true);

    public virtual XmlElement Save(XmlElement variablesNode, bool incAdded = true)
    {
        var element = variablesNode.AddElement(this is CategoryFactor ? CategoryFactor.XmlNodeName : PropertyFactor.XmlNodeName);
        element.SetAttribute("name", Name);
        element.SetAttribute("id", Uid);
        if (OrigUid != null)
        {
            element.SetAttribute("origId", OrigUid);
        }

        AppendXMLSettings(element, incAdded);
        return element;
    }

    public override string ToString() => Name;
}
