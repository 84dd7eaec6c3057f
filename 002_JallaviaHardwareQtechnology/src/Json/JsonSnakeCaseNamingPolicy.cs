/*
 * Turns a PascalCase member name into lower snake case by putting an underscore before each
 * uppercase letter after the first, e.g. SensorCropHeight becomes sensor_crop_height.
 */
using System.Globalization;
using System.Text.Json;

namespace Jallavia.Hardware.Qtechnology.Json;

public class JsonSnakeCaseNamingPolicy : JsonNamingPolicy
{
    public override string ConvertName(string name)
    {
        return string.Concat(name.Select((x, i) => i > 0 && char.IsUpper(x) ? "_" + x.ToString(CultureInfo.InvariantCulture).ToLower() : x.ToString(CultureInfo.InvariantCulture).ToLower()));
    }
}
