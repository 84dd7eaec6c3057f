/*
 * Holds how values are combined (Sum, Average, Min or Max) as a Summary on top of
 * NumberParameter's optional number. The operation travels through ValueStr, ValueObj, SetValue
 * and the XML 'type' attribute. The number is saved as the element value when it is present.
 * Setting ValueStr clears the number, so changing the operation by text discards it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

public class SummaryParameter : NumberParameter
{
    public SummaryParameter() : base("summary")
    {
    }

    /// <summary>
    /// Defaults to Sum until Parse or a setter changes it.
    /// </summary>
    public Summary Op { get; private set; } = Summary.Sum;

    public override string NodeString
    {
        get
        {
            if (HasValue())
            {
                return Op.Name + " " + RtDataFormat.ToString(GetValue());
            }
            return Op.Name;
        }
    }

    public override void Parse(XmlNode pn)
    {
        string attribute = Util.XmlProperties.XmlParserHelper.GetAttribute(pn, "type", null);
        // Only the operation is read; the number is left as it was.
        Op = Summary.ValueOf(attribute.ToUpper());
    }

    public override string ValueStr
    {
        get => Op.Name;
        set
        {
            // Lookup ignores case; an unknown name throws ArgumentException before the number
            // would be cleared.
            Op = Summary.ValueOf(value.ToUpper());
            ClearValue();
        }
    }

    public virtual Summary Value
    {
        set
        {
            Op = value;
        }
    }

    public override bool SetValue(object value)
    {
        // Expects a Summary; other types fail the cast and leave Op unchanged.
        Op = (Summary)value;
        return true;
    }

    public override object ValueObj => Op;

    public override XmlElement Save(XmlElement functionElement)
    {
        // Unlike SegmentationParameter, the number is kept, so both the value and the type are
        // written.
        XmlElement xmlElement = base.Save(functionElement);
        Util.XmlProperties.XmlParserHelper.SetAttribute(xmlElement, "type", Op.Name);
        return xmlElement;
    }

    public override string ToString()
    {
        if (HasValue())
        {
            return Op?.ToString() + ", value=" + RtDataFormat.ToString(GetValue());
        }
        return Op.ToString();
    }

    public sealed class Summary
    {
        public enum InnerEnum
        {
            Sum,
            Average,
            Min,
            Max
        }

        public static readonly Summary Sum = new Summary(InnerEnum.Sum, "Sum");

        public static readonly Summary Average = new Summary(InnerEnum.Average, "Avg");

        public static readonly Summary Min = new Summary(InnerEnum.Min, "Min");

        public static readonly Summary Max = new Summary(InnerEnum.Max, "Max");

        private static readonly IList<Summary> ValueList = new List<Summary> { Sum, Average, Min, Max };

        public readonly InnerEnum Value;

        /// <summary>
        /// Name is the enum name, such as 'Average', while ShortName holds the shorter label 'Avg'.
        /// </summary>
        public string Name => ToString();

        public string ShortName { get; }

        internal Summary(InnerEnum innerEnum, string shortName)
        {
            ShortName = shortName;
            Value = innerEnum;
        }

        /// <summary>
        /// Folds one more value into an accumulated one. Sum and Average both add, so 3 and 5 give
        /// 8; Max gives 5 and Min gives 3.
        /// </summary>
        public float Perform(float v1, float value)
        {
            switch (Value)
            {
                case InnerEnum.Sum:
                case InnerEnum.Average:
                    return v1 + value;
                case InnerEnum.Max:
                    return System.Math.Max(v1, value);
                case InnerEnum.Min:
                    return System.Math.Min(v1, value);
                default:
                    return 0f;
            }
        }

        public static IList<Summary> Values
        {
            get
            {
                return ValueList;
            }
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        
        /// <summary>
        /// Matches the enum name while ignoring case, so 'average' gives Average but 'avg' throws.
        /// </summary>
        public static Summary ValueOf(string name)
        {
            foreach (Summary value in ValueList)
            {
                if (StringHelper.EqualsIgnoreCase(value.Value.ToString(), in name))
                {
                    return value;
                }
            }
            throw new ArgumentException(name);
        }
    }
}
