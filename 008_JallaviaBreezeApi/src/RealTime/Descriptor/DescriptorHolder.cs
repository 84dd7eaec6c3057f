/*
 * Stores one float per descriptor id and moves the whole set to and from XML. Reading adds to or
 * overwrites existing entries rather than clearing them first.
 */
using System.Globalization;
using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// Descriptor results by descriptor node id. A missing id reads as NaN. In XML each value is a
/// &lt;descriptor id="..."&gt;value&lt;/descriptor&gt; element.
/// </summary>
public class DescriptorHolder
{
    private readonly Dictionary<string, float> _values = new();

    public float this[string id]
    {
        // A null id reads as NaN instead of being passed to the dictionary lookup.
        get => id != null && _values.TryGetValue(id, out var value) ? value : float.NaN;
        set => _values[id] = value;
    }

    public int Count => _values.Count;

    public void Clear() => _values.Clear();

    public void ParseResults(XmlNode node)
    {
        foreach (var child in XmlParserHelper.GetNodeList(node, "descriptor"))
        {
            var id = XmlParserHelper.GetId(child);
            // A child is skipped when it has no id or its text is not an invariant-culture float.
            if (id != null && float.TryParse(child.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                _values[id] = value;
        }
    }

    public void WriteResults(XmlElement element)
    {
        foreach (var (id, value) in _values)
        {
            // The round-trip "R" format keeps the float exact when ParseResults reads it back.
            var child = XmlParserHelper.AddElement(element, "descriptor", value.ToString("R", CultureInfo.InvariantCulture));
            child.SetAttribute("id", id);
        }
    }
}
