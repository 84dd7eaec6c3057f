/*
 * Represents one class of a category factor as a node in a tree. Each class keeps its subclasses,
 * a link to its parent and to the owning factor, and its name, colour, optional fixed index and
 * inclusion flag. A class is built either directly or from an XML element, and Save writes back
 * the attributes that the XML constructor reads, recursing into subclasses. The number a sample
 * stores for a class is ValueIdx, which the factor uses to look classes up and to size colour
 * tables.
 */
using System.Text;
using System.Xml;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;
using SkiaSharp;
using Color = System.Drawing.Color;

namespace Jallavia.Breeze.Api.Entry.Factors.Category;

public sealed class CatClass : ICloneable
{
    private readonly CategoryFactor _factor;
    private bool? _included;
    public List<CatClass> SubClasses { get; } = [];
    /// <summary>
    /// Stays "NA" unless a colour is generated from a factor or read from XML; ParseLegacyColor
    /// also treats "NA" as no colour.
    /// </summary>
    public string Color { get; set; } = "NA";

    public CatClass(string name, CategoryFactor factor)
    {
        Name = name;
        _factor = factor;
        if (factor != null)
        {
            // The colour is generated from the factor's class count before this class is added, so
            // successive AddClass calls pass different inputs.
            Color = RtPerfectSpread.GenerateStringColor(factor.ClassCount);
        }

        Uid = UniqueUid.UniqueId;
    }

    public CatClass(XmlNode node, CategoryFactor factor)
    {
        _factor = factor;
        // An element with attributes is read field by field; an element without attributes is
        // taken to hold only the class name as its inner text.
        if (node.Attributes.Count > 0)
        {
            Name = XmlParserHelper.GetAttribute(node, "name");
            // A missing id gets a fresh unique id, so GetClassByUid can still find the class.
            Uid = XmlParserHelper.GetAttribute(node, "id") ?? UniqueUid.UniqueId;
            // The color attribute wins; otherwise the first color child whose text is not "NA" is
            // used, and if there is neither, Color keeps its default.
            var color = XmlParserHelper.GetAttribute(node, "color") ?? ParseLegacyColor(node);
            if (color != null)
            {
                Color = color;
            }

            var i = XmlParserHelper.GetAttribute(node, "index");
            if (i != null)
            {
                Index = Int32.Parse(i);
            }

            var included = XmlParserHelper.GetAttribute(node, "included");
            if (included != null)
            {
                _included = bool.Parse(included);
            }

            // Only the presence of noclass matters, and Save writes it with an empty value.
            if (XmlParserHelper.GetAttribute(node, "noclass") != null)
            {
                IsNoClass = true;
            }

            ExtraInfo = XmlParserHelper.GetAttribute(node, "extraInfo");
            GroupName = XmlParserHelper.GetAttribute(node, "groupName");
            GroupColor = XmlParserHelper.GetAttribute(node, "groupColor");


            // Nested class elements become subclasses bound to the same factor and are parsed
            // recursively.
            foreach (XmlNode childNode in XmlParserHelper.GetNodeList(node, "class"))
            {
                AddSubClass(new CatClass(childNode, factor));
            }
        }
        else
        {
            Name = node.InnerText;
            Uid = UniqueUid.UniqueId;
            if (factor != null)
            {
                Color = RtPerfectSpread.GenerateStringColor(factor.ClassCount);
            }
        }
    }

    public string HexColor => RtPerfectSpread.CleanColorString(Color);
    public string Name { get; set; }
    /// <summary>
    /// An explicit Index wins, then the position among the factor's root classes, then 0 when there
    /// is no factor; an unindexed third root class gives 2.
    /// </summary>
    public int ValueIdx => Index ?? _factor?.IndexOf(this) ?? 0;
    public string ExtraInfo { get; set; }
    public string GroupColor { get; set; }
    public string GroupName { get; set; }
    public int? Index { get; set; }
    public string Uid { get; set; }
    public CatClass Parent { get; set; }
    public bool IsNoClass { get; set; }
    /// <summary>
    /// True for classes flagged as no-class and for any class named "-", even when the flag is
    /// unset.
    /// </summary>
    public bool NoClass => IsNoClass || Name.Equals("-");

    private static string ParseLegacyColor(XmlNode node)
    {
        foreach (XmlNode colorNode in node.ParseChildNodes("color"))
        {
            var color = colorNode.InnerText;
            if (!color.Equals("NA"))
            {
                return color;
            }
        }

        return null;
    }

    /// <summary>
    /// Clones into the same factor; the other overload lets a factor clone bind its classes to the
    /// new factor.
    /// </summary>
    public object Clone() => Clone(_factor);

    public CatClass Clone(CategoryFactor clonedFactor)
    {
        // Uid is copied, so the clone keeps the original's identity, and the copied Color replaces
        // the one the constructor generated. Subclasses are cloned recursively and reparented
        // through AddSubClass; the returned clone itself has no Parent.
        var clonedClass = new CatClass(Name, clonedFactor)
        {
            Uid = Uid,
            IsNoClass = IsNoClass,
            Color = Color,
            Index = Index,
            ExtraInfo = ExtraInfo,
            GroupName = GroupName,
            GroupColor = GroupColor
        };
        clonedClass.SetIncluded(IsIncluded());
        foreach (var child in SubClasses)
        {
            clonedClass.AddSubClass(child.Clone(clonedFactor));
        }

        return clonedClass;
    }

    /// <summary>
    /// Equality and the hash use only Name, compared case-sensitively, so same-named classes are
    /// equal whatever their Uid or colour; List IndexOf and Remove on class lists depend on this.
    /// </summary>
    public override bool Equals(object obj)
    {
        return obj is CatClass other && Name.Equals(other.Name);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Name);
    }

    public void Save(XmlElement element)
    {
        var classElement = element.AddElement("class");
        classElement.SetAttribute("name", Name);
        classElement.SetAttribute("id", Uid);
        classElement.SetAttribute("color", Color);
        if (Index != null)
        {
            classElement.SetAttribute("index", Index.ToString());
        }

        // included is written only when it was set explicitly, so an unset flag stays unset after
        // a reload.
        if (_included != null)
        {
            classElement.SetAttribute("included", _included.ToString());
        }

        if (NoClass)
        {
            classElement.SetAttribute("noclass", "");
        }

        if (ExtraInfo != null)
        {
            classElement.SetAttribute("extraInfo", ExtraInfo);
        }

        if (GroupName != null)
        {
            classElement.SetAttribute("groupName", GroupName);
        }

        if (GroupColor != null)
        {
            classElement.SetAttribute("groupColor", GroupColor);
        }

        foreach (var child in SubClasses)
        {
            child.Save(classElement);
        }
    }

    public void SetIncluded(bool? included)
    {
        _included = included;
    }

    public bool IsIncluded()
    {
        // An unset flag counts as included; only an explicit false excludes the class.
        return _included is null or true;
    }

    public bool IsAdded()
    {
        return ExtraInfo != null && ExtraInfo.Equals("Added");
    }

    public void AddSubClass(CatClass subClass)
    {
        // Parent is set before the add; GetRootClass and Ungroup walk these links.
        subClass.Parent = this;
        SubClasses.Add(subClass);
    }

    public void ForEveryClass(Action<CatClass> callback)
    {
        // Pre-order: the callback sees a class before its subclasses.
        callback(this);
        foreach (var catClass in SubClasses)
        {
            catClass.ForEveryClass(callback);
        }
    }

    public int GetValueIdx()
    {
        // Unlike ValueIdx, this has no fallback to 0, so an unindexed class needs a factor.
        return Index ?? _factor.IndexOf(this);
    }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(Name);
        if (!IsIncluded())
        {
            stringBuilder.Append(" excluded");
        }

        return stringBuilder.ToString();
    }

    public SKColor SKColor()
    {
        return RtPerfectSpread.GetColorFromString(Color);
    }

    public CategoryFactor Factor => _factor;

    public static CatClass FromAdded(string id)
    {
        // Splits into at most three parts: the second is the colour and the third the name, so
        // "a##red##Forest" gives the name Forest and the colour red. The id needs at least three
        // parts, and the class gets no factor.
        var split = id.Split("##", 3);
        return new CatClass(split[2], null) { Color = split[1] };
    }
}
