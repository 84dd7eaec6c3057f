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
        BsqCol = 4,
        BIL = Bil,
        LINE = Bil,
        BIP = Bip,
        BSQ = Bsq,
        Line = Bsq,
        BandInterleaveByLine = Bsq,
        Picture = Bsq,
        Band = Bsq,
        Hyperspectral = Bsq,
        // ENVI "bip": the raw reader reads BSQ_WHOLE files pixel-interleaved.
        BSQ_WHOLE = Bip
    }
}
