/*
 * Stores how segmented objects are split or merged as a SeparateOption while reusing
 * NumberParameter's nullable number. The option, not the number, travels through ValueStr,
 * ValueObj, SetValue and the XML 'type' attribute. Save clears the number before writing, so only
 * the option is saved, and Parse reads back only the option. SeparateOption is a fixed set of
 * instances that are looked up by enum name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.ConstrainedExecution;
using System.Xml;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

public class SegmentationParameter : NumberParameter
{
    private SeparateOption _option = SeparateOption.Normal;

    public SegmentationParameter(string name) : base(name, 0.0)
    {
    }

    public override string NodeString
    {
        get
        {
            // Shows the description, followed by the number only while one is set.
            if (HasValue())
            {
                return _option.Description + " " + RtDataFormat.ToString(GetValue());
            }
            return _option.Description;
        }
    }

    public virtual SeparateOption Op => _option;

    public override void Parse(XmlNode pn)
    {
        string attribute = Util.XmlProperties.XmlParserHelper.GetAttribute(pn, "type", null);
        // Matching ignores case; an unknown type throws ArgumentException.
        _option = SeparateOption.ValueOf(attribute.ToUpper());
    }

    public override string ValueStr
    {
        // The text is the enum name, such as 'MergeRow', not the description.
        get => _option.XmlName();
        set => _option = SeparateOption.ValueOf(value.ToUpper());
    }

    public override bool SetValue(object value)
    {
        // Expects a SeparateOption; other types fail the cast.
        _option = (SeparateOption)value;
        return true;
    }

    public override object ValueObj => _option;

    public override XmlElement Save(XmlElement functionElement)
    {
        // Clearing first keeps NumberParameter.Save from writing a number, so any value that was
        // set is dropped from this object as well as from the XML.
        ClearValue();
        XmlElement xmlElement = base.Save(functionElement);
        Util.XmlProperties.XmlParserHelper.SetAttribute(xmlElement, "type", _option.XmlName());
        return xmlElement;
    }

    public override string ToString()
    {
        return _option.ToString();
    }

    /// <summary>
    /// Each option pairs an enum value with a display text, a Blob flag and a Ratio; only Separate
    /// sets Blob, and each option listed here keeps the default Ratio of 0.2.
    /// </summary>
    public sealed class SeparateOption
    {
        public enum SeparateEnum
        {
            Normal,
            Separate,
            MergeAll,
            MergeRow,
            MergeColumn
        }

        public static readonly SeparateOption Normal = new SeparateOption(SeparateEnum.Normal, "Normal");

        public static readonly SeparateOption Separate = new SeparateOption(SeparateEnum.Separate, "Separate adjecent objects", blob: true);

        public static readonly SeparateOption MergeAll = new SeparateOption(SeparateEnum.MergeAll, "Merge all object into one");

        public static readonly SeparateOption MergeRow = new SeparateOption(SeparateEnum.MergeRow, "Merge all object per row");

        public static readonly SeparateOption MergeColumn = new SeparateOption(SeparateEnum.MergeColumn, "Merge all object per column");

        public readonly SeparateEnum Value;
        public string Description { get; }
        public bool Blob { get; }
        public double Ratio { get; }

        /// <summary>
        /// The order of this list is the search order for ValueOf.
        /// </summary>
        public static List<SeparateOption> Values { get; } = new List<SeparateOption>
        {
            Normal, Separate, MergeAll, MergeRow, MergeColumn
        };

        internal SeparateOption(SeparateEnum value, string description, bool blob = false, double ratio = 0.2)
        {
            this.Value = value;
            Description = description;
            Blob = blob;
            Ratio = ratio;
        }

        public string XmlName()
        {
            return Value.ToString();
        }

        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Compares against the enum name while ignoring case, so 'mergerow' and 'MERGEROW' both
        /// give MergeRow; any other name throws with the name as the message.
        /// </summary>
        public static SeparateOption ValueOf(string name)
        {
            foreach (SeparateOption value in Values)
            {
                if (StringHelper.EqualsIgnoreCase(value.XmlName(), in name))
                {
                    return value;
                }
            }
            throw new ArgumentException(name);
        }
    }
}
