namespace Jallavia.Hardware.Device.Devices.Cameras
{
    /// <summary>
    /// Band layouts of a data cube, numbered from 1.
    /// </summary>
    public enum Interleave
    {
        Bil = 1,
        Bip = 2,
        Bsq = 3,
        BsqCol = 4
    }
}
