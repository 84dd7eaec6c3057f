using System;
using System.Collections.Generic;
using System.Text;

namespace Jallavia.Breeze.Api.Util.Type
{
    /// <summary>
    /// The ENVI header "description" text: lines of "key = value" (keys compared without case) and
    /// free text lines, kept in their order.
    /// </summary>
    public class Description
    {
        private readonly List<(string Key, string Value)> _lines = [];

        public Description(string? text)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (var rawLine in text.Replace("\r\n", "\n").Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.Length == 0) continue;
                var index = line.IndexOf('=');
                if (index > 0)
                    _lines.Add((line[..index].Trim(), line[(index + 1)..].Trim()));
                else
                    _lines.Add((null, line));
            }
        }

        private int IndexOf(string key) =>
            _lines.FindIndex(l => l.Key != null && string.Equals(l.Key, key, StringComparison.OrdinalIgnoreCase));

        public string? Get(string key)
        {
            var index = IndexOf(key);
            return index < 0 ? null : _lines[index].Value;
        }

        /// <summary>
        /// Replaces the value of the key, or adds the key at the end.
        /// </summary>
        public void Set(string key, string value)
        {
            var index = IndexOf(key);
            if (index < 0) _lines.Add((key, value));
            else _lines[index] = (_lines[index].Key, value);
        }

        /// <summary>
        /// Adds the other description's lines after these; keys that are already here keep their
        /// value here, and free text lines that are already here are not repeated.
        /// </summary>
        public void Append(Description other)
        {
            foreach (var line in other._lines)
            {
                if (line.Key != null ? IndexOf(line.Key) < 0 : !_lines.Contains(line))
                    _lines.Add(line);
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var (key, value) in _lines)
            {
                sb.Append("  ");
                if (key != null) sb.Append(key).Append(" = ");
                sb.Append(value).Append('\n');
            }
            return sb.ToString();
        }
    }
}
