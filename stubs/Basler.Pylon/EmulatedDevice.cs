// Stand-in for the Basler pylon .NET SDK (Basler.Pylon): the one emulated camera that the stand-in
// lists. Its user-defined values hold a Zennoria calibration and are kept for the life of the
// process, like a camera's non-volatile memory; every other setting belongs to an open handle and
// starts at the power-on value.
namespace Basler.Pylon;

internal sealed class EmulatedDevice
{
    public const double MaxFrameRate = 500;
    public const long MaxBinning = 4;

    public static readonly IReadOnlyList<EmulatedDevice> All = [new("21000001", "Basler", "Emulation", 1280, 1024)];

    private EmulatedDevice(string serialNumber, string vendorName, string modelName, long sensorWidth, long sensorHeight)
    {
        SensorWidth = sensorWidth;
        SensorHeight = sensorHeight;
        Info = new CameraInfo(new Dictionary<string, string>
        {
            [CameraInfoKey.SerialNumber] = serialNumber,
            [CameraInfoKey.VendorName] = vendorName,
            [CameraInfoKey.ModelName] = modelName,
        });
    }

    public ICameraInfo Info { get; }
    public long SensorWidth { get; }
    public long SensorHeight { get; }
    public double Temperature => 40.0;

    /// <summary>
    /// The maker's calibration, as a Zennoria camera carries it: imager code 8 (Pika LF) in the last
    /// byte of value 1; the coefficients a, b, c of the wavelength a y^2 + b y + c at sensor row y as
    /// float bits in values 2 to 4 (about 400 to 990 nm over the imager's rows); OffsetY 100 and
    /// OffsetX 200 packed into value 5.
    /// </summary>
    public long[] UserDefinedValues { get; } =
    [
        8 << 24, BitConverter.SingleToInt32Bits(0.0002f), BitConverter.SingleToInt32Bits(1.1f),
        BitConverter.SingleToInt32Bits(285f), (200 << 16) | 100
    ];

    public static EmulatedDevice Find(string serialNumber) =>
        All.FirstOrDefault(d => d.Info[CameraInfoKey.SerialNumber] == serialNumber);
}
