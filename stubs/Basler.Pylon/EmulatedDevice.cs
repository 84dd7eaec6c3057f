// Stand-in for the Basler pylon .NET SDK (Basler.Pylon): the one emulated camera that the stand-in
// lists. Its user-defined values are kept for the life of the process, like a camera's non-volatile
// memory; every other setting belongs to an open handle and starts at the power-on value.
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
    public long[] UserDefinedValues { get; } = new long[5];

    public static EmulatedDevice Find(string serialNumber) =>
        All.FirstOrDefault(d => d.Info[CameraInfoKey.SerialNumber] == serialNumber);
}
