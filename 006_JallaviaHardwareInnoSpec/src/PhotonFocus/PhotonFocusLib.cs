using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Util;
using PhotonFocus.Sdk;

namespace Jallavia.Hardware.PhotonFocus;

/// <summary>
/// One opened PhotonFocus camera: its geometry in binned pixels (columns are spatial, rows
/// spectral), timing, acquisition, and the wavelength calibration of its rows.
/// </summary>
public class PhotonFocusLib : IDisposable
{
    private readonly PfCamera _camera;
    private double _a, _b = 1, _c, _d;

    public PhotonFocusLib(string id)
    {
        _camera = PfCamera.Open(id);
    }

    public static IEnumerable<string> ListDevices() => PfCamera.EnumerateCameras();

    public string Id => _camera.Id;
    public int OffsetX => _camera.OffsetX;
    public int OffsetY => _camera.OffsetY;
    public int Width => _camera.Width;
    public int Height => _camera.Height;
    public int MaxWidth => _camera.MaxWidth;
    public int MaxHeight => _camera.MaxHeight;
    public float MaxSignal => PfCamera.MaxValue;

    public double ExposureTimeMs
    {
        get => _camera.ExposureTimeMs;
        set => _camera.ExposureTimeMs = value;
    }

    public double FrameRate
    {
        get => _camera.FrameRate;
        set => _camera.FrameRate = value;
    }

    public double Temperature => _camera.Temperature;

    /// <summary>
    /// Binning resets the region of interest to the whole binned sensor.
    /// </summary>
    public void SetBinning(int spatial, int spectral) => _camera.SetBinning(Math.Max(1, spatial), Math.Max(1, spectral));

    public void SetSpatialRoi(int offset, int width) => _camera.SetRoi(offset, OffsetY, width, Height);

    public void SetSpectralRoi(int offset, int height) => _camera.SetRoi(OffsetX, offset, Width, height);

    /// <summary>
    /// Wavelength of binned sensor row x: a + b x + c x^2 + d x^3.
    /// </summary>
    public void SetWavelengthCoefficients(double a, double b, double c, double d) => (_a, _b, _c, _d) = (a, b, c, d);

    public double GetWavelength(int row) => _a + _b * row + _c * row * row + _d * row * row * row;

    public string GetWavelengthName(int row) => DataFormat.ToString(GetWavelength(row), 6);

    /// <summary>
    /// The binned sensor rows whose wavelength lies within [low, high], as (first, count); count
    /// is 0 when none does.
    /// </summary>
    public (int First, int Count) RowsInRange(double low, double high)
    {
        var rows = Enumerable.Range(0, MaxHeight).Where(r => GetWavelength(r) >= low && GetWavelength(r) <= high).ToList();
        return rows.Count == 0 ? (0, 0) : (rows.Min(), rows.Max() - rows.Min() + 1);
    }

    public void StartAcquisition() => _camera.StartAcquisition();

    public void StopAcquisition() => _camera.StopAcquisition();

    /// <summary>
    /// Waits for the next frame, Height rows of Width samples; returns its frame number.
    /// </summary>
    public long Grab(ushort[] buffer) => _camera.Grab(buffer);

    public void Dispose() => _camera.Dispose();
}
