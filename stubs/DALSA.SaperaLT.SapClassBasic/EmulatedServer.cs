// Stand-in for the Sapera LT .NET classes (DALSA.SaperaLT.SapClassBasic): the emulated acquisition
// servers behind SapManager. Server 0 is the host system (no acquisition device), server 1 a
// monochrome line-scan camera, server 2 a Bayer area-scan camera. Each keeps its features in a
// dictionary and renders frames from them: a diagonal ramp that moves by one step per frame, scaled
// by ExposureTime (100 us gives the plain ramp); the Bayer camera samples a colour scene (red 200,
// green 120, blue 40, plus the ramp modulo 16) through an RGGB mosaic.
namespace DALSA.SaperaLT.SapClassBasic;

internal sealed class EmulatedServer
{
    public static readonly EmulatedServer[] All =
    [
        new("System", null),
        new("Linea_Mono_1", new Dictionary<string, object>
        {
            ["DeviceScanType"] = 1, ["PixelFormat"] = "Mono8", ["PixelSize"] = 8.0,
            ["Width"] = 256, ["Height"] = 1, ["SensorHeight"] = 1,
            ["AcquisitionLineRate"] = 2000.0,
            ["DeviceModelName"] = "Linea M256", ["DeviceSerialNumber"] = "LM0001",
        }),
        new("Genie_Color_1", new Dictionary<string, object>
        {
            ["DeviceScanType"] = 0, ["PixelFormat"] = "BayerRG8", ["PixelSize"] = 8.0,
            ["Width"] = 64, ["Height"] = 48, ["SensorHeight"] = 48,
            ["AcquisitionFrameRate"] = 100.0,
            ["DeviceModelName"] = "Genie C64", ["DeviceSerialNumber"] = "GC0001", ["DeviceUserID"] = "Top",
        })
    ];

    /// <summary>Range of the numeric features; values outside are refused.</summary>
    private static readonly Dictionary<string, (double Min, double Max)> Ranges = new()
    {
        ["ExposureTime"] = (10, 100000), ["AcquisitionLineRate"] = (100, 20000),
        ["AcquisitionFrameRate"] = (1, 200), ["Width"] = (8, 4096), ["Height"] = (1, 4096)
    };

    private static readonly string[] ScanTypes = ["AreaScan", "LineScan"];

    public readonly object Lock = new();

    private EmulatedServer(string name, Dictionary<string, object> features)
    {
        Name = name;
        if (features == null)
        {
            return;
        }

        Features = features;
        Features["ExposureTime"] = 100.0;
        Features["DeviceTemperature"] = 38.5;
        Features["TestImageSelector"] = "Off";
    }

    public string Name { get; }

    /// <summary>The camera's features; null for a server without an acquisition device.</summary>
    public Dictionary<string, object> Features { get; }

    public static EmulatedServer Find(string name) => All.FirstOrDefault(s => s.Name == name);

    public bool IsBayer => ((string)Features["PixelFormat"]).StartsWith("Bayer");

    public int BytesPerPixel => (double)Features["PixelSize"] <= 8 ? 1 : 2;

    public double FrameInterval => Convert.ToInt32(Features["DeviceScanType"]) == 1
        ? 1.0 / (double)Features["AcquisitionLineRate"]
        : 1.0 / (double)Features["AcquisitionFrameRate"];

    public (double Min, double Max) Range(string name) =>
        Ranges.TryGetValue(name, out var range) ? range : (double.MinValue, double.MaxValue);

    public string EnumText(string name, int value) =>
        name == "DeviceScanType" && value >= 0 && value < ScanTypes.Length ? ScanTypes[value] : null;

    public bool Set(string name, object value)
    {
        lock (Lock)
        {
            if (!Features.TryGetValue(name, out var old))
            {
                return false;
            }

            if (value is double d)
            {
                var (min, max) = Range(name);
                if (d < min || d > max)
                {
                    return false;
                }

                Features[name] = old is int ? (int)d : d;
                return true;
            }

            if (old is not string)
            {
                return false;
            }

            Features[name] = value;
            if (name == "PixelFormat")
            {
                // The bit depth follows the format, e.g. Mono12 gives 12 bits.
                Features["PixelSize"] = ((string)value).EndsWith("12") ? 12.0 : 8.0;
            }

            return true;
        }
    }

    /// <summary>Renders frame number <paramref name="frame"/> into a buffer of the given geometry.</summary>
    public unsafe void Render(IntPtr address, int width, int height, int pitch, int frame)
    {
        double scale;
        bool bayer;
        int bytesPerPixel;
        lock (Lock)
        {
            scale = (double)Features["ExposureTime"] / 100.0;
            bayer = IsBayer;
            bytesPerPixel = BytesPerPixel;
        }

        for (int y = 0; y < height; y++)
        {
            byte* row = (byte*)address + (long)y * pitch;
            for (int x = 0; x < width; x++)
            {
                int ramp = x + y + frame;
                double value = bayer ? BayerScene(x, y, ramp) : ramp & 0xFF;
                int sample = (int)Math.Min(value * scale, bytesPerPixel == 1 ? 255 : 4095);
                if (bytesPerPixel == 1)
                {
                    row[x] = (byte)sample;
                }
                else
                {
                    ((ushort*)row)[x] = (ushort)sample;
                }
            }
        }
    }

    private static double BayerScene(int x, int y, int ramp)
    {
        // RGGB: red on even rows and even columns, blue on odd rows and odd columns.
        int baseValue = (y & 1, x & 1) switch
        {
            (0, 0) => 200,
            (1, 1) => 40,
            _ => 120
        };
        return baseValue + (ramp & 0x0F);
    }
}
