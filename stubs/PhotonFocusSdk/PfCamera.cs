// Stand-in for the PhotonFocus camera SDK and the camera behind it (a 640 x 512 sensor, 12 bit).
// Not the vendor's SDK: it simulates one camera with the few operations that
// Jallavia.Hardware.PhotonFocus.PhotonFocusLib uses. Frames come from the settings: each sensor
// pixel (x, y) of frame n reads 64 + n % 8 + (x + 4 y) * exposure in ms, clipped to 12 bits;
// binning averages the binned block, and frames are paced by the frame rate.
using System.Diagnostics;

namespace PhotonFocus.Sdk;

public sealed class PfCamera : IDisposable
{
    public const int SensorWidth = 640;
    public const int SensorHeight = 512;
    public const int MaxValue = 4095;
    private const string DeviceId = "PF-SIM-640-0001";

    private readonly Stopwatch _clock = new();
    private long _frameNumber;
    private bool _acquiring;
    private double _exposureTimeMs = 1;
    private double _frameRate = 100;

    private PfCamera(string id)
    {
        Id = id;
    }

    public string Id { get; }
    public int BinningX { get; private set; } = 1;
    public int BinningY { get; private set; } = 1;
    /// <summary>
    /// Region of interest in binned pixels.
    /// </summary>
    public int OffsetX { get; private set; }
    public int OffsetY { get; private set; }
    public int Width { get; private set; } = SensorWidth;
    public int Height { get; private set; } = SensorHeight;
    public int MaxWidth => SensorWidth / BinningX;
    public int MaxHeight => SensorHeight / BinningY;

    public static IReadOnlyList<string> EnumerateCameras() => [DeviceId];

    public static PfCamera Open(string id)
    {
        if (id != DeviceId)
            throw new InvalidOperationException($"No PhotonFocus camera with id '{id}'");
        return new PfCamera(id);
    }

    public double ExposureTimeMs
    {
        get => _exposureTimeMs;
        set
        {
            if (value <= 0 || value > 1000)
                throw new ArgumentOutOfRangeException(nameof(value), "Exposure time out of range (0-1000 ms)");
            _exposureTimeMs = value;
            _frameRate = Math.Min(_frameRate, MaxFrameRate);
        }
    }

    /// <summary>
    /// Readout takes 0.5 ms per frame after the exposure.
    /// </summary>
    public double MaxFrameRate => 1000 / (_exposureTimeMs + 0.5);

    public double FrameRate
    {
        get => _frameRate;
        set => _frameRate = Math.Clamp(value, 1, MaxFrameRate);
    }

    /// <summary>
    /// The sensor warms with the frame rate.
    /// </summary>
    public double Temperature => 30 + _frameRate / 100;

    public void SetBinning(int x, int y)
    {
        CheckIdle();
        if (x is < 1 or > 4 || y is < 1 or > 4)
            throw new ArgumentOutOfRangeException(nameof(x), "Binning must be 1 to 4");
        BinningX = x;
        BinningY = y;
        SetRoi(0, 0, MaxWidth, MaxHeight);
    }

    public void SetRoi(int offsetX, int offsetY, int width, int height)
    {
        CheckIdle();
        if (offsetX < 0 || offsetY < 0 || width < 1 || height < 1 || offsetX + width > MaxWidth || offsetY + height > MaxHeight)
            throw new ArgumentOutOfRangeException(nameof(width), $"ROI {offsetX},{offsetY} {width}x{height} outside {MaxWidth}x{MaxHeight}");
        (OffsetX, OffsetY, Width, Height) = (offsetX, offsetY, width, height);
    }

    public void StartAcquisition()
    {
        _acquiring = true;
        _clock.Restart();
        _frameNumber = 0;
    }

    public void StopAcquisition() => _acquiring = false;

    /// <summary>
    /// Waits for the next frame and writes it row by row (Height rows of Width values) into
    /// buffer; returns its frame number.
    /// </summary>
    public long Grab(ushort[] buffer)
    {
        if (!_acquiring)
            throw new InvalidOperationException("Acquisition not started");
        var due = TimeSpan.FromSeconds(_frameNumber / _frameRate);
        var wait = due - _clock.Elapsed;
        if (wait > TimeSpan.Zero)
            Thread.Sleep(wait);

        long n = _frameNumber++;
        int binned = BinningX * BinningY;
        for (int row = 0; row < Height; row++)
        {
            for (int col = 0; col < Width; col++)
            {
                double sum = 0;
                int sy0 = (OffsetY + row) * BinningY, sx0 = (OffsetX + col) * BinningX;
                for (int sy = sy0; sy < sy0 + BinningY; sy++)
                    for (int sx = sx0; sx < sx0 + BinningX; sx++)
                        sum += Math.Min(MaxValue, 64 + n % 8 + (sx + 4 * sy) * _exposureTimeMs);
                buffer[row * Width + col] = (ushort)Math.Round(sum / binned);
            }
        }
        return n;
    }

    private void CheckIdle()
    {
        if (_acquiring)
            throw new InvalidOperationException("Cannot change the geometry while acquiring");
    }

    public void Dispose() => _acquiring = false;
}
