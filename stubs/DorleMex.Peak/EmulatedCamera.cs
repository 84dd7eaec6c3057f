// Stand-in for the DorleMex Peak camera SDK: the one emulated GigE colour camera (1936 x 1216 RGGB
// sensor) with the node map that drivers read and write, and its frames. A frame samples a colour
// scene through the Bayer mosaic at the current ROI: red 200, green 120, blue 40, each plus a
// diagonal ramp ((x + y + frame number) modulo 16) over sensor coordinates, scaled by ExposureTime
// (10000 us = 1) and the gains (analog, digital all, digital per colour). In Mono8 the ramp runs
// modulo 256. Frames come at AcquisitionFrameRate, or at AcquisitionLineRate once the "Linescan"
// user set is loaded; with TriggerMode On no frame comes (no trigger line is wired).
using DorleMex.Peak.API.Core;
using DorleMex.Peak.API.Core.Nodes;

namespace DorleMex.Peak.API;

internal sealed class EmulatedCamera
{
    public static readonly EmulatedCamera Instance = new();

    private const int SensorWidth = 1936;
    private const int SensorHeight = 1216;
    private const double ReferenceExposure = 10000;

    private readonly Dictionary<string, double> _gains = new();
    private readonly IntegerNode _width;
    private readonly IntegerNode _height;
    private readonly IntegerNode _offsetX;
    private readonly IntegerNode _offsetY;
    private readonly IntegerNode _locked;
    private readonly FloatNode _exposure;
    private readonly FloatNode _frameRate;
    private readonly FloatNode _lineRate;
    private readonly EnumerationNode _pixelFormat;
    private readonly EnumerationNode _triggerMode;
    private readonly EnumerationNode _userSetSelector;
    private readonly EnumerationNode _gainSelector;
    private volatile bool _running;
    private volatile bool _lineScanTiming;

    private EmulatedCamera()
    {
        Func<NodeAccessStatus> lockedWhileStreaming =
            () => _locked.Value() != 0 ? NodeAccessStatus.ReadOnly : NodeAccessStatus.ReadWrite;
        Func<NodeAccessStatus> readOnly = () => NodeAccessStatus.ReadOnly;

        _width = new IntegerNode("Width", SensorWidth, () => 16, () => SensorWidth - _offsetX.Value(), 8)
            { Access = lockedWhileStreaming };
        _height = new IntegerNode("Height", SensorHeight, () => 2, () => SensorHeight - _offsetY.Value(), 2)
            { Access = lockedWhileStreaming };
        _offsetX = new IntegerNode("OffsetX", 0, () => 0, () => SensorWidth - _width.Value(), 8);
        _offsetY = new IntegerNode("OffsetY", 0, () => 0, () => SensorHeight - _height.Value(), 2);
        _locked = new IntegerNode("TLParamsLocked", 0, () => 0, () => 1);
        _exposure = new FloatNode("ExposureTime", ReferenceExposure, () => 28, () => 2_000_000);
        _frameRate = new FloatNode("AcquisitionFrameRate", 30, () => 1, () => 60);
        _lineRate = new FloatNode("AcquisitionLineRate", 5000, () => 100, () => 20000);
        _pixelFormat = new EnumerationNode("PixelFormat", "BayerRG8", "BayerRG8", "Mono8")
            { Access = lockedWhileStreaming };
        _triggerMode = new EnumerationNode("TriggerMode", "Off", "Off", "On");
        _userSetSelector = new EnumerationNode("UserSetSelector", "Default", "Default", "Linescan");
        _gainSelector = new EnumerationNode("GainSelector", "AnalogAll",
            "AnalogAll", "DigitalAll", "DigitalRed", "DigitalGreen", "DigitalBlue");
        ResetGains();

        NodeMap = new NodeMap(
        [
            _width, _height, _offsetX, _offsetY, _locked, _exposure, _frameRate, _lineRate,
            _pixelFormat, _triggerMode, _userSetSelector, _gainSelector,
            new IntegerNode("WidthMax", SensorWidth, () => SensorWidth, () => SensorWidth) { Access = readOnly },
            new IntegerNode("HeightMax", SensorHeight, () => SensorHeight, () => SensorHeight) { Access = readOnly },
            new IntegerNode("PayloadSize", 0, () => 0, () => SensorWidth * SensorHeight)
                { Access = readOnly, Computed = () => _width.Value() * _height.Value() },
            new IntegerNode("BinningHorizontal", 1, () => 1, () => 1) { Access = lockedWhileStreaming },
            new IntegerNode("BinningVertical", 1, () => 1, () => 1) { Access = lockedWhileStreaming },
            new IntegerNode("DeviceLinkThroughputLimit", 125_000_000, () => 10_000_000, () => 1_000_000_000),
            new IntegerNode("GevSCPSPacketSize", 1500, () => 576, () => 9000, 4),
            new FloatNode("Gain", 1, () => 1, () => _gainSelector.CurrentEntry().SymbolicValue() == "AnalogAll" ? 4 : 8)
            {
                Getter = () => _gains[_gainSelector.CurrentEntry().SymbolicValue()],
                Setter = value => _gains[_gainSelector.CurrentEntry().SymbolicValue()] = value
            },
            new FloatNode("DeviceTemperature", 41.5, () => -40, () => 125) { Access = readOnly },
            new FloatNode("TriggerDelay", 0, () => 0, () => 1_000_000),
            new FloatNode("TriggerControlledExposureTimeMin", 28, () => 28, () => 2_000_000),
            new FloatNode("TriggerControlledExposureTimeMax", 2_000_000, () => 28, () => 2_000_000),
            new EnumerationNode("TriggerSelector", "ExposureStart", "ExposureStart", "FrameStart", "LineStart"),
            new EnumerationNode("TriggerSource", "Software", "Software", "Line0", "Line1", "Line2", "Line3"),
            new EnumerationNode("TriggerActivation", "RisingEdge", "RisingEdge", "FallingEdge", "AnyEdge"),
            new EnumerationNode("ExposureAuto", "Off", "Off", "Continuous"),
            new EnumerationNode("ExposureMode", "Timed", "Timed", "TriggerControlled"),
            new BooleanNode("ReconnectEnable", false),
            new StringNode("DeviceSerialNumber", SerialNumber),
            new StringNode("DeviceFamilyName", "Stand-in colour"),
            new StringNode("DeviceModelName", "Stand-in GV-1936C"),
            new CommandNode("AcquisitionStart", () => _running = true),
            new CommandNode("AcquisitionStop", () => _running = false),
            new CommandNode("UserSetLoad", LoadUserSet) { Access = lockedWhileStreaming }
        ]);

        // The interface reports the subnet address of the host NIC the camera sits on (loopback).
        InterfaceNodeMap = new NodeMap(
        [
            new IntegerNode("GevInterfaceSubnetIPAddress", 0x7F000001, () => 0, () => uint.MaxValue) { Access = readOnly }
        ]);
    }

    public string SerialNumber => "4108800001";

    public NodeMap NodeMap { get; }

    public NodeMap InterfaceNodeMap { get; }

    public Device OpenedDevice { get; set; }

    /// <summary>True while frames flow: acquisition started on the camera and no trigger awaited.</summary>
    public bool IsDelivering => _running && _triggerMode.CurrentEntry().SymbolicValue() == "Off";

    /// <summary>Seconds between two frames.</summary>
    public double FramePeriod => 1.0 / (_lineScanTiming ? _lineRate.Value() : _frameRate.Value());

    /// <summary>Called when the library closes: the device handle is gone and acquisition stops.</summary>
    public void Close()
    {
        lock (this)
        {
            OpenedDevice = null;
            _running = false;
        }
    }

    /// <summary>Fills the buffer with frame number <paramref name="frame"/> at the current settings.</summary>
    public unsafe void Render(Core.Buffer buffer, long frame)
    {
        int width = (int)_width.Value();
        int height = (int)_height.Value();
        int offsetX = (int)_offsetX.Value();
        int offsetY = (int)_offsetY.Value();
        if (buffer.Size() < (long)width * height)
        {
            throw new InvalidOperationException("PEAK_RETURN_CODE_BUFFER_TOO_SMALL: buffer is smaller than the payload");
        }

        var mono = _pixelFormat.CurrentEntry().SymbolicValue() == "Mono8";
        var common = _exposure.Value() / ReferenceExposure * _gains["AnalogAll"] * _gains["DigitalAll"];
        double red = common * _gains["DigitalRed"];
        double green = common * _gains["DigitalGreen"];
        double blue = common * _gains["DigitalBlue"];

        byte* data = (byte*)buffer.BasePtr();
        for (int y = 0; y < height; y++)
        {
            int sy = offsetY + y;
            for (int x = 0; x < width; x++)
            {
                int sx = offsetX + x;
                long ramp = sx + sy + frame;
                double value = mono
                    ? (ramp & 0xFF) * common
                    : (sy & 1, sx & 1) switch
                    {
                        (0, 0) => (200 + (ramp & 0x0F)) * red,
                        (1, 1) => (40 + (ramp & 0x0F)) * blue,
                        _ => (120 + (ramp & 0x0F)) * green
                    };
                data[(long)y * width + x] = (byte)Math.Min(value, 255);
            }
        }

        buffer.Width = width;
        buffer.Height = height;
        buffer.PixelFormat = mono ? "Mono8" : "BayerRG8";
    }

    /// <summary>
    /// "Default": full sensor at the frame rate; "Linescan": a two-row window at mid-sensor, timed
    /// by the line rate. Both reset the gains and the trigger.
    /// </summary>
    private void LoadUserSet()
    {
        var lineScan = _userSetSelector.CurrentEntry().SymbolicValue() == "Linescan";
        _offsetX.Reset(0);
        _width.Reset(SensorWidth);
        _offsetY.Reset(lineScan ? SensorHeight / 2 : 0);
        _height.Reset(lineScan ? 2 : SensorHeight);
        _triggerMode.Reset("Off");
        ResetGains();
        _lineScanTiming = lineScan;
    }

    private void ResetGains()
    {
        foreach (var name in new[] { "AnalogAll", "DigitalAll", "DigitalRed", "DigitalGreen", "DigitalBlue" })
        {
            _gains[name] = 1;
        }
    }
}
