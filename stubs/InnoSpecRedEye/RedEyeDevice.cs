// Stand-in for the INNO-SPEC RedEye (legacy) device and its driver: a 256 x 320 sensor, 14 bit,
// with a shutter and a factory wavelength calibration. Not the vendor's driver: it simulates one
// device with the operations Jallavia.Hardware.InnoSpec.Wrapper uses. The sensor row is the
// spatial pixel p and the column the spectral channel b; frame n reads, with the shutter open,
// 100 + (4 b + 2 p + n % 16) * exposure / 5 ms, and 100 (the dark level) with it closed.
using System.Diagnostics;

namespace InnoSpec.RedEye;

public sealed class RedEyeDevice : IDisposable
{
    public const int SensorColumns = 256;
    public const int SensorRows = 320;
    public const int MaxValue = (1 << 14) - 1;
    private const int DarkLevel = 100;

    private readonly Stopwatch _clock = new();
    private long _frameNumber;
    private bool _acquiring;
    private double _exposureTimeMs = 5;
    private float _frameRate = 50;

    private RedEyeDevice()
    {
    }

    /// <summary>
    /// Opens the one device on the bus.
    /// </summary>
    public static RedEyeDevice Open() => new();

    /// <summary>
    /// Factory calibration of the spectral channel b: a + b x + c x^2 + d x^3 in nm.
    /// </summary>
    public float[] Calibration { get; } = [900f, 3.125f, 0f, 0f];

    public bool ShutterOpen { get; set; } = true;

    public double ExposureTimeMs
    {
        get => _exposureTimeMs;
        set
        {
            if (value <= 0 || value > 500)
                throw new ArgumentOutOfRangeException(nameof(value), "Exposure time out of range (0-500 ms)");
            _exposureTimeMs = value;
            _frameRate = Math.Min(_frameRate, MaxFrameRate);
        }
    }

    /// <summary>
    /// Readout takes 1 ms after the exposure.
    /// </summary>
    public float MaxFrameRate => (float)(1000 / (_exposureTimeMs + 1));

    public float FrameRate
    {
        get => _frameRate;
        set => _frameRate = Math.Clamp(value, 1f, MaxFrameRate);
    }

    /// <summary>
    /// Sensor temperature in degrees Celsius; the cooler holds it lower at low frame rates.
    /// </summary>
    public float SensorTemperature => -10f + _frameRate / 50f;

    public void StartAcquisition()
    {
        _acquiring = true;
        _clock.Restart();
        _frameNumber = 0;
    }

    public void StopAcquisition() => _acquiring = false;

    /// <summary>
    /// Waits for the next frame and writes it row by row (SensorRows rows of SensorColumns values)
    /// into buffer; returns its frame number.
    /// </summary>
    public long Grab(ushort[] buffer)
    {
        if (!_acquiring)
            throw new InvalidOperationException("Acquisition not started");
        var wait = TimeSpan.FromSeconds(_frameNumber / _frameRate) - _clock.Elapsed;
        if (wait > TimeSpan.Zero)
            Thread.Sleep(wait);

        long n = _frameNumber++;
        for (int p = 0; p < SensorRows; p++)
        {
            for (int b = 0; b < SensorColumns; b++)
            {
                double signal = ShutterOpen ? (4 * b + 2 * p + n % 16) * _exposureTimeMs / 5 : 0;
                buffer[p * SensorColumns + b] = (ushort)Math.Min(MaxValue, DarkLevel + Math.Round(signal));
            }
        }
        return n;
    }

    public void Dispose() => _acquiring = false;
}
