/*
 * Stores metadata as strings under string keys. Numbers are written with invariant culture, and
 * values are parsed back on read with a default for missing keys. Every Add overwrites an existing
 * key. The typed getters all pass through GetValue and ToNumber.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Jallavia.Hardware.Device.Util
{
    public class MetaDictionary
    {
        protected readonly Dictionary<string, string> _dictionary = new();

        public void Add(string key, string value)
        {
            _dictionary[key] = value;
        }
        public void Add(string key, int value)
        {
            _dictionary[key] = value.ToString(CultureInfo.InvariantCulture);
        }
        public void Add(string key, bool value)
        {
            // bool.ToString writes "True" or "False", which GetValueBool reads back with
            // bool.Parse.
            _dictionary[key] = value.ToString();
        }
        public void Add(string key, float value)
        {
            _dictionary[key] = value.ToString(CultureInfo.InvariantCulture);
        }
        public void Add(string key, double value)
        {
            _dictionary[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        public bool Contains(string key)
        {
            return _dictionary.ContainsKey(key);
        }

        public string GetValue(string key, string defaultValue = "NA")
        {
            // A key stored with a null value returns null, not the default.
            return !_dictionary.ContainsKey(key) ? defaultValue : _dictionary[key];
        }

        public bool GetValueBool(string key, bool defaultValue = false)
        {
            // A missing key parses the default's own text. A stored non-boolean string such as
            // "yes" throws FormatException.
            return bool.Parse(GetValue(key, defaultValue.ToString()));
        }

        public string GetValueNullIfMissing(string key) { return GetValue(key, null); }

        public int GetNumberInt(string key, int defaultValue = default)
        {
            // The cast truncates toward zero, so "2.9" gives 2.
            return (int)GetNumber(key, defaultValue);
        }

        public float GetNumberFloat(string key, float defaultValue = default)
        {
            return (float)GetNumber(key, defaultValue);
        }

        public double GetNumber(string key, double defaultValue = default)
        {
            return GetNumberNullIfMissing(key) ?? defaultValue;
        }
        public double? GetNumberNullIfMissing(string key)
        {
            return ToNumber(GetValueNullIfMissing(key));
        }

        /// <summary>
        /// Commas become dots before parsing, so "1,5" reads as 1.5. However, "1,000.5" becomes
        /// "1.000.5", which fails to parse. Null or unparsable text returns null.
        /// </summary>
        public static double? ToNumber(string text)
        {
            if (text != null)
            {
                try
                {
                    return double.Parse(text.Replace(",", "."), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    //silent
                }
            }
            return null;
        }

    }
}
