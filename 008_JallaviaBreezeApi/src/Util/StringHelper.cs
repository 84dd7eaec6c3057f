using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Jallavia.Breeze.Api.Util
{
    public static class StringHelper
    {
        public static bool EqualsIgnoreCase(string a, in string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static bool HasValue(this string text) => !string.IsNullOrEmpty(text);

        public static bool HasValue(StringBuilder text) => text != null && text.Length > 0;

        /// <summary>
        /// Splits at every occurrence of the separator; with regex the separator is a regular
        /// expression (e.g. "[\[\],]"). Empty parts are kept, so "[2,3]1,2" split at "[\[\],]"
        /// gives "", "2", "3", "1", "2". Null text gives none.
        /// </summary>
        public static string[] Split(this string text, string separator, bool regex = false)
        {
            if (text == null) return [];
            return regex ? Regex.Split(text, separator) : text.Split(separator);
        }

        public static string RemoveSpace(string text) => text?.Replace(" ", "");

        /// <summary>
        /// A name as it is written in an expression: without spaces.
        /// </summary>
        public static string VariableName(this string name) => RemoveSpace(name);

        /// <summary>
        /// Letters, digits and underscores only.
        /// </summary>
        public static string RemoveSpecialCharacters(string text) =>
            text == null ? null : new string(text.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());

        /// <summary>
        /// A name shown as a label: underscores become spaces and the first letter is upper case.
        /// </summary>
        public static string FormatLabel(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var label = name.Replace('_', ' ').Trim();
            return label.Length == 0 ? label : char.ToUpper(label[0]) + label[1..];
        }

        /// <summary>
        /// Text that goes inside the ENVI header's "description = { ... }": braces would end the
        /// entry, so they become parentheses.
        /// </summary>
        public static string FormatDescriptionText(string text) => text?.Replace('{', '(').Replace('}', ')');

        public static byte[] GetBytes(string text, string encoding) => Encoding.GetEncoding(encoding).GetBytes(text);

        /// <summary>
        /// Removes the suffix once from the end, e.g. "FastTreeRegression".TrimEnd("Regression") gives "FastTree".
        /// </summary>
        public static string TrimEnd(this string text, string suffix) =>
            suffix.Length > 0 && text.EndsWith(suffix, StringComparison.Ordinal) ? text[..^suffix.Length] : text;
    }

    /// <summary>
    /// Extension form of StringHelper.EqualsIgnoreCase, for "text".EqualsIgnoreCase(other); the
    /// plain static form stays in StringHelper for callers that import it with using static.
    /// </summary>
    public static class StringExtensions
    {
        public static bool EqualsIgnoreCase(this string a, in string b) => StringHelper.EqualsIgnoreCase(a, b);
    }
}
