/*
 * Data shapes exchanged with the camera's HTTP API as JSON. Most properties carry explicit
 * snake_case names through JsonPropertyName, which take precedence over the client's naming
 * policy. Classes without attributes, such as HorizontalCrop, get their wire names from that
 * policy instead. Some types are read from responses and some are sent as request bodies, and
 * SimpleFloatValue serves as both for framerate.
 */
using System.Text.Json.Serialization;

namespace Jallavia.Hardware.Qtechnology.Models;

#region Oculus
/// <summary>
/// These are the settings as read back. Exposure only deserializes because GetSettings adds
/// IntArrayConverter, which accepts either a single number or an array.
/// </summary>
public class OculusSettings
{
    [JsonPropertyName("bands")]
    public SpectralBandSelection Bands { get; set; }

    [JsonPropertyName("horizontal_crop")]
    public HorizontalCrop HorizontalCrop { get; set; }

    [JsonPropertyName("exposure")]
    public int[] Exposure { get; set; }
}

/// <summary>
/// System.Text.Json reads elements typed object as JsonElement values, so each band entry keeps
/// whatever JSON shape the device sent.
/// </summary>
public class SpectralBandSelection : List<object>
{
}

/// <summary>
/// With the snake-case policy this is written as {"start":...,"end":...}.
/// </summary>
public class HorizontalCrop
{
    public int Start { get; set; }
    public int End { get; set; }
}

public class OculusSettingsRequest
{
    [JsonPropertyName("bands")]
    public SpectralBandSelection Bands { get; set; }

    [JsonPropertyName("horizontal_crop")]
    public HorizontalCrop HorizontalCrop { get; set; }

    /// <summary>
    /// Because it is typed object, it is serialized as whatever runtime value is assigned, for
    /// example a single int or an int array.
    /// </summary>
    [JsonPropertyName("exposure")]
    public object Exposure { get; set; }
}

public class ValidationError
{
    [JsonPropertyName("msg")]
    public string Msg { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }
}
#endregion

public class ConfigResponse
{
    [JsonPropertyName("spectrograph")]
    public Spectrograph Spectrograph { get; set; }

    [JsonPropertyName("calibration")]
    public Calibration Calibration { get; set; }
}

/// <summary>
/// The client uses SensorCropHeight as the row count and as the upper bound of the all-bands range.
/// It uses SensorCropWidth as the crop end when no crop is given.
/// </summary>
public class Spectrograph
{
    [JsonPropertyName("spectral_range_nm")]
    public List<int> SpectralRangeNm { get; set; }

    [JsonPropertyName("sensor_crop_height")]
    public int SensorCropHeight { get; set; }

    [JsonPropertyName("sensor_crop_width")]
    public int SensorCropWidth { get; set; }
}

public class Calibration
{
    [JsonPropertyName("crop_top")]
    public int CropTop { get; set; }

    [JsonPropertyName("crop_left")]
    public int CropLeft { get; set; }
}

#region Others

public class Resolution
{
    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }
}


public class PixelFormat
{
    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("pixelformat")]
    public string Pixelformat { get; set; }

    [JsonPropertyName("size")]
    public int Size { get; set; }

    [JsonPropertyName("bytesperline")]
    public int BytesPerLine { get; set; }

    [JsonPropertyName("priv")]
    public bool Priv { get; set; }

    [JsonPropertyName("flags")]
    public Flags Flags { get; set; }

    [JsonPropertyName("field")]
    public string Field { get; set; }

    [JsonPropertyName("colorspace")]
    public string Colorspace { get; set; }
}

public class Flags
{
    [JsonPropertyName("premul_alpha")]
    public bool PremulAlpha { get; set; }

    [JsonPropertyName("set_csc")]
    public bool SetCsc { get; set; }
}

/// <summary>
/// Wraps framerate as {"value": x}. The client's FloatConverter also accepts the value when it
/// arrives as a numeric string.
/// </summary>
public class SimpleFloatValue
{
    [JsonPropertyName("value")]
    public float Value { get; set; }
}

public class SimpleRange
{
    [JsonPropertyName("range")]
    public List<List<int>> Range;
}

/// <summary>
/// Matches an error body nested as {"message":{"error":...,"message":...}}. The inner message text
/// is what error reporting and the busy-device check read.
/// </summary>
public class ErrorBody
{
    [JsonPropertyName("message")]
    public ErrorMessage Message { get; set; }
}

public class ErrorMessage
{
    [JsonPropertyName("error")]
    public string Error { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }
}

/// <summary>
/// Holds the control description from the controls info endpoint. GetRange keeps only Format.Range
/// from it.
/// </summary>
public class ControlsDto
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("path")]
    public string Path { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonPropertyName("format")]
    public FormatDto Format { get; set; }
}

public class FormatDto
{
    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("range")]
    public RangeDto Range { get; set; }
}

public class RangeDto
{
    [JsonPropertyName("min")]
    public float Min { get; set; }

    [JsonPropertyName("max")]
    public float Max { get; set; }

    [JsonPropertyName("step")]
    public float Step { get; set; }
}

public class PixelFormatListDto
{
    [JsonPropertyName("pixelformat")]
    public string Pixelformat { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    /// <summary>
    /// Nullable so that, when null values are ignored on write, a request holding only the format
    /// name leaves the index out.
    /// </summary>
    [JsonPropertyName("index")]
    public int? Index { get; set; }

    /// <summary>
    /// This value is not read from the device. GetPixelFormat fills it from the bit depth at the
    /// start of Description.
    /// </summary>
    [JsonPropertyName("data_size")]
    public string DataSize { get; set; }
}

#endregion
