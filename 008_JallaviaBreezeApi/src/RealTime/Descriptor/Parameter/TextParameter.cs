/*
 * Keeps a parameter value as plain text and interprets it on demand: as ';'-separated floats, as
 * 'x'-separated grid sizes, or as given. Parse puts the XML text into Text directly, while Save
 * writes ValueStr. Subclasses that override ValueStr therefore change what is saved, but not how
 * raw text is loaded.
 */
using System;
using System.Xml;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    public class TextParameter : FunctionParameter
    {
        public TextParameter(string name, string text = "")
        {
            Name = name;
            Text = text;
        }

        public override string NodeString => Text;

        public string Text { get; set; }

        public virtual float[] Values
        {
            get
            {
                string text = Text;
                // Null or empty text gives an empty array rather than an error.
                if (string.IsNullOrEmpty(text))
                {
                    return Array.Empty<float>();
                }
                string[] array = StringHelper.Split(text, ";", true);
                float[] array2 = new float[array.Length];
                for (int i = 0; i < array2.Length; i++)
                {
                    array2[i] = RtDataFormat.ToNumberFloat(array[i]);
                    // Any part that does not convert to a number rejects the whole text, and the
                    // message names the parameter.
                    if (float.IsNaN(array2[i]))
                    {
                        throw new Exception("Illegal parameter (" + Name + ") value: " + text);
                    }
                }
                return array2;
            }
        }

        public int[] GridInt()
        {
            // Example: '4x3' gives [4, 3].
            string[] array = StringHelper.Split(Text, "x", true);
            int[] array2 = new int[array.Length];
            for (int i = 0; i < array2.Length; i++)
            {
                array2[i] = RtDataFormat.ToNumberInt(array[i]);
            }
            return array2;
        }

        public double[] GridDouble()
        {
            string[] array = StringHelper.Split(Text, "x", true);
            double[] array2 = new double[array.Length];
            for (int i = 0; i < array2.Length; i++)
            {
                array2[i] = RtDataFormat.ToNumber(array[i]);
            }
            return array2;
        }

        public int[] ValuesInt()
        {
            float[] values = Values;
            int[] array = new int[values.Length];
            for (int i = 0; i < array.Length; i++)
            {
                // The cast truncates each value toward zero, so '2.7;-1.5' gives [2, -1].
                array[i] = (int)values[i];
            }
            return array;
        }


        public override string ValueStr
        {
            get
            {
                return Text;
            }
            set
            {
                Text = value;
            }
        }


        public override object ValueObj => ValueStr;

        public override void Parse(XmlNode pn)
        {
            Text = pn.InnerText;
        }

        public override XmlElement Save(XmlElement functionElement)
        {
            XmlElement xmlElement = XmlParserHelper.AddElement(functionElement, "param");
            XmlParserHelper.SetAttribute(xmlElement, "name", Name);
            // Uses ValueStr, so an override such as the range's 'low;high' form is what gets
            // written.
            xmlElement.InnerText = ValueStr;
            return xmlElement;
        }
    }
}
