/*
 * Defines three camera states: normal, dark reference and white reference. The other names are
 * aliases: shutter-open and capturing names equal Normal, shutter-closed and black names equal
 * DarkReference, and white names equal WhiteReference.
 */
namespace Jallavia.Hardware.Device.Devices.Cameras
{
    public enum StateType
    {
        Normal = 0,
        DarkReference = 1,
        WhiteReference = 2,
        ShutterOpen = Normal,
        OpenShutter = Normal,
        Capturing = Normal,
        ShutterClosed = DarkReference,
        Shutter = DarkReference,
        BlackReference = DarkReference,
        Closed = DarkReference,
        White = WhiteReference,
        TakingWhiteReference = WhiteReference,
        Reference = WhiteReference,
    }
}
