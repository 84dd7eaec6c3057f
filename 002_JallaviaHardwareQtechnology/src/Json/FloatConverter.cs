/*
 * Reads a JSON float from either a number token or a numeric string, so a value sent as "2.5"
 * becomes 2.5f. Any other token, or text that does not parse, raises JsonException.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jallavia.Hardware.Qtechnology.Json;

public class FloatConverter: JsonConverter<float>
{
    public override float Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if(reader.TokenType == JsonTokenType.Number)
        {
            return reader.GetSingle();
        }
        else if (reader.TokenType == JsonTokenType.String)
        {
            // Invariant culture keeps "." as the decimal separator whatever the machine's locale.
            if (float.TryParse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                return value;
            }
            throw new JsonException($"Unable to convert \"{reader.GetString()}\" to float.");
        }
        throw new JsonException($"Unexpected token {reader.TokenType} when parsing float.");
    }

    public override void Write(Utf8JsonWriter writer, float value, JsonSerializerOptions options)
    {
        // Writing always emits a bare number, never a string.
        writer.WriteNumberValue(value);
    }
}
