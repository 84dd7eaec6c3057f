/*
 * Each value equals the width in bytes of the named element type, or 0 for Null. The many extra
 * names are aliases of these five values, so, for example, DataSize.Single == DataSize.Float.
 */
namespace Jallavia.Hardware.Device.Devices.Cameras;

public enum DataSize
{
    Null = 0,
    Byte = 1,
    Short = 2,
    Float = 4,
    Double = 8,
    BYTE = Byte,
    Bytes = Byte,
    b8 = Byte,
    Int16 = Short,
    UInt16 = Short,
    Uint16 = Short,
    UInt16Size = Short,
    DATA16 = Short,
    UNSIGNED_INTEGER_14 = Short,
    b16 = Short,
    Shorts = Short,
    UINT = Short,
    UFLOAT16 = Short,
    FLOAT = Float,
    FLOAT32 = Float,
    Floats = Float,
    Single = Float,
    F32 = Float,
    Doubles = Double
}
