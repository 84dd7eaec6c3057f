/*
 * Names the two byte orders in which camera data can be stored.
 */
namespace Jallavia.Hardware.Device.Devices.Cameras
{
    public enum ByteOrder
    {
        LittleEndian,
        BigEndian
    }
}
