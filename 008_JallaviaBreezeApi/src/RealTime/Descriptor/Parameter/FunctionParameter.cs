/*
 * Defines the base for function parameters and a numeric parameter built on it. FunctionParameter
 * exposes a value as a string, an object and a number. Copy moves a value between parameters by
 * reading one side's ValueObj and feeding it to the other side's SetValue. NumberParameter keeps a
 * nullable double in which null means no value: reads then give 0, and Save writes the name
 * without a value.
 */
using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

public abstract class FunctionParameter
    {
        public virtual string ValueStr { get; set; }

        public virtual string NodeString { get; }

        public string Name
        {
            get; protected set;
        }

        public virtual object ValueObj => null;

        public virtual int ValueInt => 0;

        /// <summary>
        /// The default stores the value's string form through ValueStr; subclasses override this to
        /// accept their own types.
        /// </summary>
        public virtual bool SetValue(object value)
        {
            ValueStr = value.ToString();
            return true;
        }

        public virtual double GetValue()
        {
            return 0.0;
        }

        public virtual void Copy(FunctionParameter parameter)
        {
            // Any failure while reading or setting is swallowed, so a mismatched source leaves
            // this parameter unchanged; a null ValueObj is skipped as well.
            try
            {
                object valueObj = parameter.ValueObj;
                if (valueObj != null)
                {
                    SetValue(valueObj);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Loads the settings from a saved XML node.
        /// </summary>
        /// <param name="node">The node.</param>
        public abstract void Parse(XmlNode node);

        public abstract XmlElement Save(XmlElement functionElement);

        public override string ToString()
        {
            return Name + " = " + ValueStr;
        }
    }

public class NumberParameter : FunctionParameter
    {
        /// <summary>
        /// Null means unset; ClearValue sets it to null and HasValue reports whether it is set.
        /// </summary>
        private double? _value;

        public override string NodeString => Util.RtDataFormat.ToString(_value.GetValueOrDefault(), 6);

        public override int ValueInt => (int)_value.GetValueOrDefault();

        public override string ValueStr { 
            get => Util.RtDataFormat.ToString(_value.GetValueOrDefault(), 6);
            // Text that is not a number sets 0.0 rather than clearing the value.
            set => _value = Util.RtDataFormat.IsNumber(value) ? Util.RtDataFormat.ToNumber(value) : 0.0;
        }
        public override object ValueObj => ValueStr;

        public NumberParameter(string name, double value = 0.0)
        {
            Name = name;
            _value = value;
        }

        public void ClearValue()
        {
            _value = null;
        }
        
        /// <summary>
        /// The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
        /// </summary>
        public int GetValueInt()
        {
            return (int)GetValue();
        }

        public float GetValueFloat()
        {
            return (float)GetValue();
        }

        public void SetValue(double value)
        {
            _value = value;
        }

        public override double GetValue()
        {
            return _value.GetValueOrDefault();
        }

        public bool HasValue()
        {
            return _value.HasValue;
        }

        public override void Parse(XmlNode pn)
        {
            string input = pn.InnerText;
            _value = Util.RtDataFormat.ToNumber(input);
        }

        public override XmlElement Save(XmlElement functionElement)
        {
            XmlElement xmlElement = XmlParserHelper.AddElement(functionElement, "param");
            XmlParserHelper.SetAttribute(xmlElement, "name", Name);
            if (_value.HasValue)
            {
                // The value is stored as a float, so digits beyond float precision are lost on
                // save.
                XmlParserHelper.SetFloatValue(xmlElement, (float)_value.Value);
            }
            return xmlElement;
        }
    }
