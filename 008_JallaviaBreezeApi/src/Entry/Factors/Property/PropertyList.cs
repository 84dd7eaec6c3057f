/*
 * Stores a factor holder's property factors and offers lookups by position, uid, original uid and
 * name through the holder's helpers. It also parses a property factor from XML and builds
 * per-analysis variable names in the form analysis uid, underscore, factor uid.
 */
using System.Xml;

namespace Jallavia.Breeze.Api.Entry.Factors.Property;

public class PropertyList : IFactorList
{
    private readonly List<PropertyFactor> _properties;

    private readonly FactorHolder _holder;

    public PropertyList(FactorHolder holder)
    {
        _holder = holder;
        _properties = [];
    }

    /// <summary>
    /// Builds a new list on each call, so changes to the returned list do not reach this one.
    /// </summary>
    public IList<Factor> List => new List<Factor>(_properties);

    public virtual PropertyFactor Add(PropertyFactor factor)
    {
        // Returns null without adding when the holder already has a factor with this uid;
        // otherwise the added factor is returned.
        if (_holder.FactorExistsByUid(factor.Uid))
        {
            return null;
        }
        _properties.Add(factor);
        return factor;
    }

    IEnumerator<Factor> IEnumerable<Factor>.GetEnumerator()
    {
        return _properties.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public IEnumerator<PropertyFactor> GetEnumerator()
    {
        return _properties.GetEnumerator();
    }

    public Factor this[int index] => _properties[index];

    public int IndexOf(Factor factor)
    {
        return _properties.IndexOf((PropertyFactor)factor);
    }

    /// <summary>
    /// Returns -1 when no factor has the name.
    /// </summary>
    public int IndexOf(string name)
    {
        Factor factor = GetByName(name);
        if (factor != null)
        {
            return IndexOf(factor);
        }
        return -1;
    }

    public int Count => _properties.Count;

    public void Clear()
    {
        _properties.Clear();
    }

    public virtual Factor GetByUid(string uid)
    {
        return FactorHolder.GetFactorByUid(uid, _properties);
    }

    public virtual Factor GetByOrigUid(string uid)
    {
        return FactorHolder.GetFactorByOrigUid(uid, _properties);
    }

    public virtual Factor GetByName(string factorName)
    {
        return FactorHolder.GetFactorByName(factorName, _properties);
    }

    public PropertyFactor GetByNameRemoveSpace(string factorName)
    {
        return (PropertyFactor)FactorHolder.GetFactorByNameRemoveSpace(factorName, _properties);
    }

    public static PropertyFactor ParsePropertyFactor(XmlNode node)
    {
        PropertyFactor propertyFactor = new PropertyFactor(node.Attributes);
        // Unit may come from an attribute or from a unit child's name attribute, and the child is
        // read later, so it wins. Children named low, high and default, matched ignoring case, set
        // Min, Max and DefaultValue; an empty default gives null.
        XmlNode namedItem = node.Attributes.GetNamedItem("unit");
        if (namedItem != null)
        {
            propertyFactor.Unit = namedItem.Value;
        }
        XmlNodeList childNodes = node.ChildNodes;
        var childNodes2 = node.ChildNodes;
        for (int i = 0; i < childNodes.Count; i++)
        {
            for (int j = 0; j < childNodes2.Count; j++)
            {
                XmlNode xmlNode = childNodes2.Item(j);
                var name = xmlNode.Name.ToLower();
                if (name.Equals("unit"))
                {
                    propertyFactor.Unit = xmlNode.Attributes.GetNamedItem("name").Value;
                }
                else if (name.Equals("low"))
                {
                    propertyFactor.Min = Util.RtDataFormat.ToNumberFloat(xmlNode.InnerText);
                }
                else if (name.Equals("high"))
                {
                    propertyFactor.Max = Util.RtDataFormat.ToNumberFloat(xmlNode.InnerText);
                }
                else if (name.Equals("default"))
                {
                    var defaultField = xmlNode.InnerText;
                    propertyFactor.DefaultValue = defaultField.Length > 0 ? Util.RtDataFormat.ToNumberFloat(defaultField) : null;
                }
            }
        }
        return propertyFactor;
    }

    /// <summary>
    /// Each name joins the analysis uid and the factor uid with an underscore, so A1 and P2 give
    /// "A1_P2", in list order.
    /// </summary>
    public virtual IList<string> GetVariableNames(Entry.Analyses.Analyse analyse)
    {
        var list = new List<string>();
        foreach (var factor in this)
        {
            list.Add(analyse.Uid + "_" + factor.Uid);
        }
        return list;
    }

    /// <summary>
    /// Factors are found from the given variable names in their order; an unknown name throws
    /// rather than being skipped.
    /// </summary>
    public virtual IList<string> GetVariableNames(Entry.Analyses.Analyse analyse, IList<string> variableArray)
    {
        var list = new List<string>();
        foreach (var variableVal in variableArray)
        {
            Factor factor = GetByName(variableVal);
            if (factor == null)
            {
                throw new Exception("Cannot find property factor for variable = " + variableVal);
            }
            list.Add(analyse.Uid + "_" + factor.Uid);
        }
        return list;
    }
}
