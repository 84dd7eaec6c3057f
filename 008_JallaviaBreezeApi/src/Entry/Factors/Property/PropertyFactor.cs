/*
 * Defines a numeric factor that writes its unit as an attribute and its limits and default as
 * child elements, and prints sample values with a chosen number of digits. Clone copies name,
 * unit, original uid, limits and default, and gets a fresh uid unless keepUid is set.
 */
using System.Xml;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Factors.Property;

/// <summary>
/// A numeric variable with a unit, limits ("low", "high") and a default value.
/// </summary>
public class PropertyFactor : Factor
{
    public const string XmlNodeName = "quantitative";

    public string Unit { get; set; }

    public float? DefaultValue { get; set; }

    public PropertyFactor(string name, string uid = null, string unit = null) : base(name, uid)
    {
        Unit = unit;
    }

    public PropertyFactor(XmlAttributeCollection attributes) : base(attributes)
    {
    }

    /// <summary>
    /// With keepUid false, the base constructor draws a new UniqueUid. OrigUid is copied as it
    /// stands, so cloning a factor whose OrigUid is null gives a clone whose OrigUid is also null.
    /// </summary>
    public override Factor Clone(bool keepUid = false) =>
        new PropertyFactor(Name, keepUid ? Uid : null, Unit)
        {
            OrigUid = OrigUid,
            Min = Min,
            Max = Max,
            DefaultValue = DefaultValue
        };

    public override string GetStringValue(Sample sample, int digits)
    {
        var value = sample?.SampleValues.GetValue(this);
        // A missing sample, a missing value or NaN all print "-". Only real numbers reach
        // RtDataFormat.
        return value == null || float.IsNaN(value.Value) ? "-" : RtDataFormat.ToString(value.Value, digits);
    }

    public override XmlElement Save(XmlElement variablesNode, bool incAdded = true)
    {
        var element = base.Save(variablesNode, incAdded);
        if (Unit != null)
        {
            element.SetAttribute("unit", Unit);
        }

        return element;
    }

    public override void AppendXMLSettings(XmlElement element, bool incAdded = true)
    {
        // NaN, the starting value of Min and Max, means unset, so no low or high element is
        // written for it.
        if (!float.IsNaN(Min)) element.AddElement("low", RtDataFormat.ToString(Min));
        if (!float.IsNaN(Max)) element.AddElement("high", RtDataFormat.ToString(Max));
        if (DefaultValue != null) element.AddElement("default", RtDataFormat.ToString(DefaultValue.Value));
    }
}
