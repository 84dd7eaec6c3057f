/*
 * Carries one camera property as a code, a data type and a raw 64-bit value, and copies it field
 * by field to and from a three-field native struct.
 */
using System.Runtime.InteropServices.Marshalling;
using static Jallavia.Hardware.Sony.SCRSDK;

namespace Jallavia.Hardware.Sony;

[NativeMarshalling(typeof(DevicePropertyMarshaller))]
public class DeviceProperty
{
    public CrDevicePropertyCode Code;
    public CrDataType Type;
    public ulong Value;
}

/// <summary>
/// ElementRef mode applies this marshaller only to elements of arrays marshalled by reference.
/// </summary>
[CustomMarshaller(typeof(DeviceProperty), MarshalMode.ElementRef, typeof(DevicePropertyMarshaller))]
static class DevicePropertyMarshaller
{
    public static DevicePropertyUnmanaged ConvertToUnmanaged(DeviceProperty managed)
    {
        return new DevicePropertyUnmanaged
        {
            code = (uint)managed.Code,
            type = (uint)managed.Type,
            value = managed.Value
        };
    }

    public static DeviceProperty ConvertToManaged(DevicePropertyUnmanaged unmanaged)
    {
        return new DeviceProperty
        {
            Code = (CrDevicePropertyCode)unmanaged.code,
            Type = (CrDataType)unmanaged.type,
            Value = unmanaged.value
        };
    }

    /// <summary>
    /// Empty because conversion allocates no native memory.
    /// </summary>
    public static void Free(DevicePropertyUnmanaged unmanaged)
    {
    }

    /// <summary>
    /// Sequential layout gives 16 bytes: code at offset 0, type at 4, value at 8.
    /// </summary>
    internal struct DevicePropertyUnmanaged
    {
        public uint code;
        public uint type;
        public ulong value;
    }
}
