/*
 * Converts between a sample's SampleValues and its XML variables element in both directions.
 * Writing walks the workflow's factor holder, emitting category factors first and property factors
 * after, and skips any factor that has no stored value. Reading walks the element's children and
 * stores a value for each factor it can resolve. A class is stored as its ValueIdx, so the write
 * side turns that index back into a class through GetClassByValueIdx.
 */
using System.Globalization;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Samples;

/// <summary>
/// Reads and writes a sample's "variables" element: per category factor a "qualitative" element
/// holding its "class" (with the class id), per property factor a "quantitative" element holding
/// the number.
/// </summary>
public static class SampleVariableValueParser
{
    public static XmlElement CreateSampleVariablesNode(XmlElement sampleNode, Sample sample, RtWorkflow workflow)
    {
        var variables = sampleNode.AddElement("variables");
        var holder = workflow?.FactorHolder;
        // With no workflow or factor holder, the empty variables element is returned, so callers
        // still get a node to write into.
        if (holder == null) return variables;

        foreach (var factor in holder.CategoryFactors)
        {
            var value = sample.SampleValues.GetValue(factor);
            // The stored float is truncated to an int class index; for example, 2.0 picks the
            // class with ValueIdx 2, and an index that matches no class skips the factor.
            var catClass = value == null ? null : factor.GetClassByValueIdx((int)value.Value);
            if (catClass == null) continue;
            var element = AddVariable(variables, CategoryFactor.XmlNodeName, factor);
            var classElement = element.AddElement("class", catClass.Name);
            classElement.SetAttribute("id", catClass.Uid);
        }

        foreach (PropertyFactor factor in holder.PropertyFactors)
        {
            var value = sample.SampleValues.GetValue(factor);
            if (value == null) continue;
            var element = AddVariable(variables, PropertyFactor.XmlNodeName, factor);
            // The unit attribute is always written, as an empty string when the factor has no
            // unit.
            element.SetAttribute("unit", factor.Unit ?? "");
            // Invariant culture keeps a dot as the decimal separator, so 0.5 is written as "0.5"
            // whatever the machine's locale.
            element.InnerText = value.Value.ToString(CultureInfo.InvariantCulture);
        }

        return variables;
    }

    private static XmlElement AddVariable(XmlElement variables, string name, Factor factor)
    {
        var element = variables.AddElement(name);
        element.SetAttribute("name", factor.Name);
        element.SetAttribute("id", factor.Uid);
        return element;
    }

    /// <summary>
    /// Sets the sample's values from a "variables" element; factors are found by id, else by name,
    /// and classes by id, else by name. Unknown factors and classes are skipped.
    /// </summary>
    public static void ParseVariables(FactorHolder holder, XmlNode variablesNode, Sample sample)
    {
        foreach (XmlNode node in variablesNode.ChildNodes)
        {
            if (node.NodeType != XmlNodeType.Element) continue;
            var id = XmlParserHelper.GetAttribute(node, "id");
            var name = XmlParserHelper.GetAttribute(node, "name");
            // Any element that is not a qualitative one is treated as a property factor, whatever
            // its name.
            if (node.Name.EqualsIgnoreCase(CategoryFactor.XmlNodeName))
            {
                var factor = (CategoryFactor)(FactorHolder.GetFactorByUid(id, holder.CategoryFactors) ??
                                              FactorHolder.GetFactorByName(name, holder.CategoryFactors));
                var classNode = node.GetNode("class");
                if (factor == null || classNode == null) continue;
                var catClass = factor.GetClassByUid(XmlParserHelper.GetAttribute(classNode, "id") ?? "") ??
                               factor.GetClass(classNode.InnerText);
                // SetValue overwrites the stored value, so a factor listed twice keeps the value
                // from its last element.
                if (catClass != null) sample.SampleValues.SetValue(factor, catClass.ValueIdx);
            }
            else
            {
                var factor = FactorHolder.GetFactorByUid(id, holder.PropertyFactors) ??
                             FactorHolder.GetFactorByName(name, holder.PropertyFactors);
                if (factor != null) sample.SampleValues.SetValue(factor, RtDataFormat.ToNumberFloat(node.InnerText));
            }
        }
    }
}
