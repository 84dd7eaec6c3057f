namespace Jallavia.Hardware.Device.Devices.Cameras
{
    /// <summary>
    /// Normal capture, or capture of a dark or white reference.
    /// </summary>
    public enum StateType
    {
        Normal = 0,
        DarkReference = 1,
        WhiteReference = 2,
    }
}
