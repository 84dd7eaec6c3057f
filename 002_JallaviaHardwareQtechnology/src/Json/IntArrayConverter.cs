/*
 * Reads an int[] from either a JSON array or a single number, so 5 and [5] both give a one-element
 * array. Writing always emits an array.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jallavia.Hardware.Qtechnology.Json;

public class IntArrayConverter : JsonConverter<int[]>
{
    public override int[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            var list = new List<int>();
            // Tokens other than numbers inside the array are skipped. The loop stops at the first
            // EndArray, which leaves the reader on the value's last token as System.Text.Json
            // converters require.
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    break;
                }

                if (reader.TokenType == JsonTokenType.Number)
                {
                    list.Add(reader.GetInt32());
                }
            }
            return list.ToArray();
        }

        if (reader.TokenType == JsonTokenType.Number)
        {
            int value = reader.GetInt32();
            return new[] { value };
        }

        // Strings, objects, null and any other token are rejected here.
        throw new JsonException("Invalid JSON format for Exposure.");
    }

    public override void Write(Utf8JsonWriter writer, int[] value, JsonSerializerOptions options)
    {
        // Serialize as array
        writer.WriteStartArray();
        foreach (var item in value)
        {
            writer.WriteNumberValue(item);
        }
        writer.WriteEndArray();
    }
}
