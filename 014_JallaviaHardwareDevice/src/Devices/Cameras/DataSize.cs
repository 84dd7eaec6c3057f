namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// Enum value is the size in bytes of one pixel value; Null is 0.
/// </summary>
public enum DataSize
{
    Null = 0,
    Byte = 1,
    Short = 2,
    Float = 4,
    Double = 8
}
