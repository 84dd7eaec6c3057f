using System;
using System.Xml;

namespace Jallavia.Breeze.Api.Util
{
    public static class EnumUtil
    {
        /// <summary>
        /// Parses an enum member name or number, ignoring case; throws on anything else.
        /// </summary>
        public static T ToEnum<T>(this string value) where T : struct, Enum =>
            Enum.Parse<T>(value.Trim(), true);

        /// <summary>
        /// Parses an enum member name or number, ignoring case; a missing or unknown value gives the fallback.
        /// </summary>
        public static T ToEnum<T>(this string value, T fallback) where T : struct, Enum =>
            !string.IsNullOrWhiteSpace(value) && Enum.TryParse(value.Trim(), true, out T result) ? result : fallback;

        public static T ToEnum<T>(this XmlNode node, T fallback) where T : struct, Enum =>
            (node?.Value ?? node?.InnerText).ToEnum(fallback);
    }
}
