/*
 * Parses header text made of key = value lines into a case-insensitive dictionary with lower-cased
 * keys. Values in braces may span several lines. Typed getters then split and convert the stored
 * strings.
 */
using System.Globalization;
using System.Text;

namespace Jallavia.Breeze.Api.Util.Raw;

public class RtHdrParser
{
    private readonly Dictionary<string, string> _header = new(StringComparer.OrdinalIgnoreCase);
    
    public RtHdrParser(string pathOrHeader)
    {
        // If a file exists at this path, it is read as UTF-8. Otherwise the argument itself is
        // parsed as header text.
        if (File.Exists(pathOrHeader))
        {
            ParseHeader(File.ReadLines(pathOrHeader, Encoding.UTF8));    
        }
        else
        {
            ParseHeader(new StringReader(pathOrHeader).ReadLines());
        }
    }

    /// <summary>
    /// Braced values are tracked across lines. For "wavelength = {", then "400.1,", then "500.2}",
    /// the first line opens the block with nothing stored. The second appends "400.1,\n", and the
    /// third closes it, giving the value "400.1,\n500.2".
    /// </summary>
    private void ParseHeader(IEnumerable<string> lines)
    {
        string? key = null;
        StringBuilder? braceBuilder = null;
        var inBraceBlock = false;

        foreach (var raw in lines)
        {
            var line = raw.Replace("\r", "").Trim();
            if (string.IsNullOrEmpty(line)) continue;

            // Inside an open brace block, a line containing '=' is treated as a continuation line.
            // The split uses only the first '=', so a value may itself contain '='.
            if (!inBraceBlock && line.Contains('='))
            {
                var kv = line.Split('=', 2);
                key = kv[0].Trim();
                var value = kv[1].Trim();

                if (value.StartsWith("{") && !value.EndsWith("}"))
                {
                    inBraceBlock = true;
                    braceBuilder = new StringBuilder();
                    var stripped = StripOpenBrace(value);
                    if (!string.IsNullOrEmpty(stripped))
                    {
                        braceBuilder.Append(stripped);
                        braceBuilder.Append('\n');
                    }
                }
                else if (value.StartsWith("{") && value.EndsWith("}"))
                {
                    AddValue(key, StripBraces(value));
                    key = null;
                }
                else 
                {
                    AddValue(key, StripQuotes(value));
                    key = null;
                }
            }
            else if (inBraceBlock)
            {
                if (line.EndsWith("}"))
                {
                    inBraceBlock = false;
                    braceBuilder!.Append(StripCloseBrace(line));
                    var fullValue = braceBuilder.ToString().TrimEnd('\n');
                    AddValue(key!, fullValue);
                    key = null;
                    braceBuilder = null;
                }
                else
                {
                    braceBuilder!.Append(line);
                    braceBuilder.Append('\n');
                }
            }
            else
            {
                // A line without '=' outside a block is stored as a key with an empty value.
                AddValue(line, "");
            }
        }
    }
    
    /// <summary>
    /// Quotes are removed only when the value both starts and ends with one.
    /// </summary>
    private static string StripQuotes(string value) =>
        value.StartsWith("\"") && value.EndsWith("\"") ? value[1..^1].Trim() : value;

    private static string StripBraces(string value) => value[1..^1].Trim();

    private static string StripOpenBrace(string value) => value[1..].Trim();

    private static string StripCloseBrace(string value) => value[..^1].Trim();

    /// <summary>
    /// Keys are trimmed and lower-cased, and a blank key is ignored. A repeated key overwrites the
    /// earlier value.
    /// </summary>
    public void AddValue(string variable, string value)
    {
        var key = variable?.Trim().ToLower();
        if(!string.IsNullOrEmpty(key))
            _header[key] = value;
    }

    public bool Contains(string key) => _header.ContainsKey(key.ToLower());

    /// <summary>
    /// Returns null for a missing key, which GetArray and the array getters pass on as null.
    /// </summary>
    public string Get(string key) => _header.GetValueOrDefault(key.ToLower());

    public object Description => Get("description");
    
    public int Count => _header.Count;

    public string[] GetArray(string key)
    {
        var value = Get(key);
        if (value == null) return null;
        value = value.Replace("\r\n", "\n").Replace("\r", "\n");
        // Commas and newlines both separate entries, and empty pieces are dropped. For example,
        // "1, 2,\n3" gives ["1","2","3"].
        return value.Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
    
    public int GetInt(string key) => RtDataFormat.ToNumberInt(Get(key));
    
    public float GetFloat(string key) => RtDataFormat.ToNumberFloat(Get(key));

    /// <summary>
    /// Unlike the int and float getters, this parses with long.Parse, so a missing key throws.
    /// </summary>
    public long GetLong(string key) => long.Parse(Get(key), CultureInfo.InvariantCulture);

    public int[] GetIntArray(string key)
    {
        var arr = GetArray(key);
        if (arr == null) return null;
        var result = new int[arr.Length];
        for (var i = 0; i < arr.Length; i++)
            result[i] = RtDataFormat.ToNumberInt(arr[i]);
        return result;
    }
    
    public float[] GetFloatArray(string key)
    {
        var arr = GetArray(key);
        if (arr == null) return null;
        var result = new float[arr.Length];
        for (var i = 0; i < arr.Length; i++)
            result[i] = float.Parse(arr[i], CultureInfo.InvariantCulture);
        return result;
    }
}

internal static class StringReaderExtensions
{
    /// <summary>
    /// Yields lines lazily until ReadLine returns null at the end of the text.
    /// </summary>
    public static IEnumerable<string> ReadLines(this StringReader reader)
    {
        string line;
        while ((line = reader.ReadLine()) != null)
            yield return line;
    }
}
