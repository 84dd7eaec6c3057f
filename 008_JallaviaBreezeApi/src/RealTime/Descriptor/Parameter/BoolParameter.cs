/*
 * Holds a boolean function parameter, read from an XML node's text and saved as a named param
 * element whose text is "true" or "false".
 */
using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

/// <summary>
/// A true/false parameter, written as "true" or "false".
/// </summary>
public class BoolParameter : FunctionParameter
{
    public BoolParameter(string name, bool value)
    {
        Name = name;
        ValueBool = value;
    }

    public bool ValueBool { get; set; }

    public override string NodeString => ValueStr;

    public override string ValueStr
    {
        get => ValueBool ? "true" : "false";
        // Accepts any casing that bool.TryParse takes, after trimming; other text is true only if
        // it is "1". So " 1 " gives true, while "yes", "0" and null give false.
        set => ValueBool = bool.TryParse(value?.Trim(), out var b) ? b : value?.Trim() == "1";
    }

    public override object ValueObj => ValueBool;

    public override int ValueInt => ValueBool ? 1 : 0;

    /// <summary>
    /// Gives 1.0 for true and 0.0 for false, via ValueInt.
    /// </summary>
    public override double GetValue() => ValueInt;

    public override bool SetValue(object value)
    {
        if (value is bool b)
        {
            ValueBool = b;
            return true;
        }
        return base.SetValue(value);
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
