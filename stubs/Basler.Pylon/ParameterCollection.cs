// Stand-in for the Basler pylon .NET SDK (Basler.Pylon): the settings of one open camera handle,
// reached through typed parameters, and the Mono8/Mono12 image that the emulated sensor makes from them.
namespace Basler.Pylon;

/// <summary>
/// Holds the settings of one open Camera in private fields and exposes each setting through a typed
/// parameter object looked up by name. The getters and setters of these objects read and write the
/// fields directly, and every get or set first checks that the camera is open. The limits for
/// Width, Height, OffsetX and OffsetY are recomputed from the current binning and offsets on each
/// call. UserDefinedValue reads and writes the device's shared array at the index chosen by
/// UserDefinedValueSelector. MakeImage and ResultingFrameRate work out frames and timing from these
/// same fields.
/// </summary>
internal sealed class ParameterCollection : IParameterCollection
{
    private readonly Camera _camera;
    private readonly Dictionary<string, object> _parameters = new();

    private double _exposureTime;
    private double _acquisitionFrameRate;
    private bool _frameRateEnabled;
    private long _width, _height, _offsetX, _offsetY, _binningH, _binningV;
    private string _pixelFormat;
    private string _selector;

    public ParameterCollection(Camera camera)
    {
        _camera = camera;
        var d = camera.Device;
        var selectors = new[] { "Value1", "Value2", "Value3", "Value4", "Value5" };
        AddFloat("ExposureTime", () => _exposureTime, v => _exposureTime = v, 20, 1_000_000);
        AddFloat("AcquisitionFrameRate", () => _acquisitionFrameRate, v => _acquisitionFrameRate = v, 1, EmulatedDevice.MaxFrameRate);
        AddFloat("ResultingFrameRate", () => ResultingFrameRate, null, 0, 0);
        AddFloat("DeviceTemperature", () => d.Temperature, null, 0, 0);
        AddInteger("Width", () => _width, v => _width = v, () => 1, () => d.SensorWidth / _binningH - _offsetX);
        AddInteger("Height", () => _height, v => _height = v, () => 1, () => d.SensorHeight / _binningV - _offsetY);
        AddInteger("OffsetX", () => _offsetX, v => _offsetX = v, () => 0, () => d.SensorWidth / _binningH - _width);
        AddInteger("OffsetY", () => _offsetY, v => _offsetY = v, () => 0, () => d.SensorHeight / _binningV - _height);
        AddInteger("BinningHorizontal", () => _binningH, SetBinningHorizontal, () => 1, () => EmulatedDevice.MaxBinning);
        AddInteger("BinningVertical", () => _binningV, SetBinningVertical, () => 1, () => EmulatedDevice.MaxBinning);
        AddInteger("UserDefinedValue", () => d.UserDefinedValues[Array.IndexOf(selectors, _selector)],
            v => d.UserDefinedValues[Array.IndexOf(selectors, _selector)] = v, () => int.MinValue, () => int.MaxValue);
        _parameters["AcquisitionFrameRateEnable"] = new BooleanParameter(_camera, v => _frameRateEnabled = v);
        _parameters["PixelFormat"] = new EnumParameter(_camera, () => _pixelFormat, v => _pixelFormat = v, ["Mono8", "Mono12"]);
        _parameters["UserDefinedValueSelector"] = new EnumParameter(_camera, () => _selector, v => _selector = v, selectors);
        Reset();
    }

    public IFloatParameter this[FloatName name] => Get<IFloatParameter>(name.Name);
    public IIntegerParameter this[IntegerName name] => Get<IIntegerParameter>(name.Name);
    public IEnumParameter this[EnumName name] => Get<IEnumParameter>(name.Name);
    public IBooleanParameter this[BooleanName name] => Get<IBooleanParameter>(name.Name);

    /// <summary>Power-on settings: full sensor, no binning, Mono8, free frame rate.</summary>
    public void Reset()
    {
        _exposureTime = 5000;
        _acquisitionFrameRate = 100;
        _frameRateEnabled = false;
        _width = _camera.Device.SensorWidth;
        _height = _camera.Device.SensorHeight;
        _offsetX = _offsetY = 0;
        _binningH = _binningV = 1;
        _pixelFormat = "Mono8";
        _selector = "Value1";
    }

    /// <summary>The rate is limited by the sensor, by the exposure time and, when enabled, by AcquisitionFrameRate.</summary>
    public double ResultingFrameRate
    {
        get
        {
            var rate = Math.Min(EmulatedDevice.MaxFrameRate, 1_000_000 / _exposureTime);
            return _frameRateEnabled ? Math.Min(rate, _acquisitionFrameRate) : rate;
        }
    }

    /// <summary>
    /// The image of frame <paramref name="line"/>: Height rows of Width pixels, row-major, Mono8 one byte
    /// or Mono12 two bytes little-endian per pixel. Each pixel is a ramp over the line, the sensor column
    /// and the sensor row of its bin, raised by the exposure time in µs:
    /// (line + x + y + exposure) modulo (max + 1), with x = (OffsetX + column) * BinningHorizontal and
    /// y = (OffsetY + row) * BinningVertical.
    /// </summary>
    public byte[] MakeImage(long line)
    {
        bool mono12 = _pixelFormat == "Mono12";
        int bytes = mono12 ? 2 : 1;
        long modulo = mono12 ? 4096 : 256;
        var image = new byte[_width * _height * bytes];
        long start = line + (long)_exposureTime;
        int i = 0;
        for (long row = 0; row < _height; row++)
        {
            long y = (_offsetY + row) * _binningV;
            for (long column = 0; column < _width; column++)
            {
                long v = (start + (_offsetX + column) * _binningH + y) % modulo;
                image[i++] = (byte)v;
                if (mono12) image[i++] = (byte)(v >> 8);
            }
        }
        return image;
    }

    /// <summary>Width and OffsetX are kept in binned pixels, so they scale with the binning factor.</summary>
    private void SetBinningHorizontal(long value)
    {
        _width = Math.Max(1, _width * _binningH / value);
        _offsetX = _offsetX * _binningH / value;
        _binningH = value;
    }

    private void SetBinningVertical(long value)
    {
        _height = Math.Max(1, _height * _binningV / value);
        _offsetY = _offsetY * _binningV / value;
        _binningV = value;
    }

    private T Get<T>(string name) where T : class =>
        _parameters.TryGetValue(name, out var p) && p is T t
            ? t
            : throw new InvalidOperationException($"The camera has no parameter '{name}' of this type.");

    private void AddFloat(string name, Func<double> get, Action<double> set, double min, double max) =>
        _parameters[name] = new FloatParameter(_camera, name, get, set, min, max);

    private void AddInteger(string name, Func<long> get, Action<long> set, Func<long> min, Func<long> max) =>
        _parameters[name] = new IntegerParameter(_camera, name, get, set, min, max);

    private sealed class FloatParameter(Camera camera, string name, Func<double> get, Action<double> set, double min, double max)
        : IFloatParameter
    {
        public double GetValue()
        {
            camera.ThrowIfClosed();
            return get();
        }

        public void SetValue(double value, FloatValueCorrection correction)
        {
            camera.ThrowIfClosed();
            if (set == null) throw new InvalidOperationException($"Parameter '{name}' is read-only.");
            set(Math.Clamp(value, min, max));
        }
    }

    private sealed class IntegerParameter(Camera camera, string name, Func<long> get, Action<long> set, Func<long> min, Func<long> max)
        : IIntegerParameter
    {
        public long GetValue()
        {
            camera.ThrowIfClosed();
            return get();
        }

        public void SetValue(long value)
        {
            camera.ThrowIfClosed();
            if (value < min() || value > max())
                throw new ArgumentOutOfRangeException(nameof(value), value, $"Parameter '{name}' must be within [{min()}, {max()}].");
            set(value);
        }

        /// <summary>
        /// The correction argument is ignored here, and the value is only clamped into range. In
        /// pylon, Nearest also moves the value to the parameter's nearest valid increment.
        /// </summary>
        public void SetValue(long value, IntegerValueCorrection correction) => SetValue(Math.Clamp(value, min(), Math.Max(min(), max())));
    }

    private sealed class EnumParameter(Camera camera, Func<string> get, Action<string> set, string[] entries) : IEnumParameter
    {
        public string GetValue()
        {
            camera.ThrowIfClosed();
            return get();
        }

        public void SetValue(string value)
        {
            if (!TrySetValue(value))
                throw new ArgumentException($"'{value}' is not one of {string.Join(", ", entries)}.", nameof(value));
        }

        public bool TrySetValue(string value)
        {
            camera.ThrowIfClosed();
            if (!entries.Contains(value)) return false;
            set(value);
            return true;
        }
    }

    private sealed class BooleanParameter(Camera camera, Action<bool> set) : IBooleanParameter
    {
        public bool TrySetValue(bool value)
        {
            camera.ThrowIfClosed();
            set(value);
            return true;
        }
    }
}
