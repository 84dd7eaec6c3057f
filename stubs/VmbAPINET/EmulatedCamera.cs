// Stand-in for the Allied Vision Vimba .NET API (AVT.VmbAPINET): the emulated 14-bit GigE camera
// behind an open handle. Its features start at power-on values each time the camera is opened.
namespace AVT.VmbAPINET;

internal sealed class EmulatedCamera
{
    public static readonly string[] Ids = ["DEV_EMU0001"];

    private const long SensorWidth = 640;
    private const long SensorHeight = 512;
    private const long MaxBinning = 4;
    private const double MaxFrameRate = 300;

    private double _exposureTime = 5000;
    private double _frameRate = 100;
    private long _width = SensorWidth, _height = SensorHeight, _offsetY;
    private long _binningH = 1, _binningV = 1;
    private string _triggerMode = "Off", _triggerSelector = "FrameStart", _triggerActivation = "RisingEdge";
    private string _triggerSource = "Freerun", _acquisitionMode = "Continuous";
    private double _triggerDelay;
    private long _packetSize = 1500;

    public EmulatedCamera(Camera camera)
    {
        Features = new FeatureCollection();
        Add(Feature.Float("ExposureTime", () => _exposureTime, v => _exposureTime = v, () => 10, () => 1_000_000));
        Add(Feature.Float("AcquisitionFrameRate", () => _frameRate, v => _frameRate = v, () => 1, () => MaxFrameRate));
        Add(Feature.Int("Width", () => _width, v => _width = v, () => 1, () => SensorWidth / _binningH));
        Add(Feature.Int("Height", () => _height, v => _height = v, () => 1, () => SensorHeight / _binningV - _offsetY));
        Add(Feature.Int("OffsetY", () => _offsetY, v => _offsetY = v, () => 0, () => SensorHeight / _binningV - _height));
        Add(Feature.Int("BinningHorizontal", () => _binningH, SetBinningHorizontal, () => 1, () => MaxBinning));
        Add(Feature.Int("BinningVertical", () => _binningV, SetBinningVertical, () => 1, () => MaxBinning));
        Add(Feature.Float("DeviceTemperature", () => 35.0, null, null, null));
        Add(Feature.String("DeviceSerialNumber", () => "EMU0001"));
        Add(Feature.Int("PayloadSize", () => _width * _height * 2, null, null, null));
        Add(Feature.Enum("TriggerMode", () => _triggerMode, v => _triggerMode = v, "Off", "On"));
        Add(Feature.Float("TriggerDelay", () => _triggerDelay, v => _triggerDelay = v, () => 0, () => 1_000_000));
        Add(Feature.Enum("TriggerSelector", () => _triggerSelector, v => _triggerSelector = v,
            "FrameStart", "AcquisitionStart", "AcquisitionEnd", "AcquisitionRecord"));
        Add(Feature.Enum("TriggerActivation", () => _triggerActivation, v => _triggerActivation = v,
            "RisingEdge", "FallingEdge", "AnyEdge", "LevelHigh", "LevelLow"));
        Add(Feature.Enum("TriggerSource", () => _triggerSource, v => _triggerSource = v,
            "Freerun", "FixedRate", "Line1", "Line2", "Software"));
        Add(Feature.Enum("AcquisitionMode", () => _acquisitionMode, v => _acquisitionMode = v, "Continuous", "SingleFrame"));
        Add(Feature.Command("GVSPAdjustPacketSize", () => _packetSize = 8228));
        Add(Feature.Command("AcquisitionStart", camera.StartAcquisition));
        Add(Feature.Command("AcquisitionStop", camera.StopAcquisition));
    }

    public FeatureCollection Features { get; }

    /// <summary>
    /// Time between frame start triggers, limited by the exposure time; null when no trigger fires:
    /// with TriggerMode On and a line or software source, which nothing drives here.
    /// </summary>
    public TimeSpan? TriggerInterval
    {
        get
        {
            if (_triggerMode == "On" && _triggerSource is not ("Freerun" or "FixedRate")) return null;
            return TimeSpan.FromSeconds(1 / Math.Min(_frameRate, 1_000_000 / _exposureTime));
        }
    }

    public TimeSpan TriggerDelay => _triggerMode == "On" ? TimeSpan.FromMicroseconds(_triggerDelay) : TimeSpan.Zero;

    /// <summary>
    /// The image of frame <paramref name="line"/>: Height rows of Width pixels, row-major, two bytes
    /// little-endian per 14-bit pixel. Each pixel is a ramp over the line, the sensor column and the
    /// sensor row of its bin, raised by the exposure time in µs: (line + x + y + exposure) modulo 16384,
    /// with x = column * BinningHorizontal and y = (OffsetY + row) * BinningVertical.
    /// </summary>
    public byte[] MakeImage(long line)
    {
        var image = new byte[_width * _height * 2];
        long start = line + (long)_exposureTime;
        int i = 0;
        for (long row = 0; row < _height; row++)
        {
            long y = (_offsetY + row) * _binningV;
            for (long column = 0; column < _width; column++)
            {
                long v = (start + column * _binningH + y) % 16384;
                image[i++] = (byte)v;
                image[i++] = (byte)(v >> 8);
            }
        }
        return image;
    }

    private void Add(Feature feature) => Features.Add(feature);

    /// <summary>Width is kept in binned pixels, so it scales with the binning factor.</summary>
    private void SetBinningHorizontal(long value)
    {
        _width = Math.Max(1, _width * _binningH / value);
        _binningH = value;
    }

    private void SetBinningVertical(long value)
    {
        _height = Math.Max(1, _height * _binningV / value);
        _offsetY = _offsetY * _binningV / value;
        _binningV = value;
    }
}
