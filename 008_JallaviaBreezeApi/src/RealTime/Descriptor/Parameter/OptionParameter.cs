/*
 * Provides a choice parameter whose text holds the Name of one Option from a list that subclasses
 * fill through Add. Also defines a text parameter that additionally reads a 'node' attribute.
 */
using System;
using System.Collections.Generic;


namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    public abstract class OptionParameter : TextParameter
    {
        private readonly IList<Option> _list = new List<Option>();

        protected OptionParameter(string name, string text) : base(name, text)
        {
        }

        /// <summary>
        /// The option displays its Description; the hash uses only Name, while record equality
        /// still compares both fields.
        /// </summary>
        public record Option(string Name, string Description)
        {
            public override string ToString()
            {
                return Description;
            }

            public override int GetHashCode()
            {
                return Name.GetHashCode();
            }
        }

        /// <summary>
        /// At least one option is needed, because with an empty list even index 0 fails.
        /// </summary>
        public override object ValueObj => _list[Index];

        public int Index
        {
            get => GetIndex(ValueStr);
            set => ValueStr = _list[value].Name;
        }

        /// <summary>
        /// Unknown names give 0, so text that matches no option falls back to the first option.
        /// </summary>
        public int GetIndex(string name)
        {
            for (int index = 0; index < _list.Count; index++)
            {
                if (_list[index].Name.Equals(name))
                {
                    return index;
                }
            }
            return 0;
        }

        protected internal void Add(Option option)
        {
            _list.Add(option);
        }

        /// <summary>
        /// Expects an Option; any other type fails the cast.
        /// </summary>
        public override bool SetValue(object value)
        {
            return base.SetValue(((Option)value).Name);
        }

        public void SetIndex(string name)
        {
            ValueStr = _list[GetIndex(name)].Name;
        }

        public void SetIndex(int index)
        {
            ValueStr = _list[index].Name;
        }
    }

    public class PropertyFactorParameter : TextParameter
    {
        public string Node { get; private set; } = "";

        public PropertyFactorParameter(string name) : base(name, "")
        {
        }

        public override void Parse(System.Xml.XmlNode pn)
        {
            // The text is read first, and a missing 'node' attribute leaves Node as an empty
            // string.
            base.Parse(pn);
            Node = Util.XmlProperties.XmlParserHelper.GetAttribute(pn, "node", "");
        }
    }

}
