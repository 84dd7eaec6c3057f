/*
 * Keeps a low and a high number written as 'low;high', such as '0;1' from the defaults, and reads
 * and writes that form through ValueStr and the XML text.
 */
using System;
using System.Xml;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    public class NumberRangeParameter : TextParameter
    {
        public double? ValueLow { get; private set; }
        public double? ValueHigh { get; private set; }

        public NumberRangeParameter(string name, double valueLow = 0.0, double valueHigh = 1.0) : base(name, "")
        {
            Name = name;
            ValueLow = valueLow;
            ValueHigh = valueHigh;
        }

        public override string NodeString => $"{RtDataFormat.ToString(ValueLow)};{RtDataFormat.ToString(ValueHigh)}";

        /// <summary>
        /// Save, inherited from TextParameter, writes this string, so the range survives a save
        /// followed by Parse.
        /// </summary>
        public override string ValueStr
        {
            get
            {
                return RtDataFormat.ToString(ValueLow) + ";" + RtDataFormat.ToString(ValueHigh);
            }
            set
            {
                ParseAndSetValuesFromString(value);
            }
        }
        private void ParseAndSetValuesFromString(string valuesString)
        {
            // The text needs at least one ';', or values[1] throws; any parts after the second are
            // ignored.
            string[] values = valuesString.Split(';');
            double valueLow = RtDataFormat.ToNumber(values[0]);
            double valueHigh = RtDataFormat.ToNumber(values[1]);

            // Both sides are checked before either is stored, so a NaN on either side throws and
            // keeps the old pair.
            if (double.IsNaN(valueLow) || double.IsNaN(valueHigh))
            {
                throw new FormatException();
            }

            ValueLow = valueLow;
            ValueHigh = valueHigh;
        }

        public override object ValueObj => ValueStr;


        public override void Parse(XmlNode pn)
        {
            string input = pn.InnerText;
            ParseAndSetValuesFromString(input);
        }
    }
}
