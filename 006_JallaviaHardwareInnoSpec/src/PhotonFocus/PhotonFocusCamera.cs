using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using NLog;

namespace Jallavia.Hardware.PhotonFocus;

/// <summary>
/// Line-scan camera on a PhotonFocus sensor behind a spectrograph: every frame is one line, its
/// rows the spectral bands and its columns the spatial pixels, 16-bit samples band after band.
/// Geometry (binning, spatial and spectral ROI) is in binned sensor pixels.
/// </summary>
public class PhotonFocusCamera : Camera
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private ushort[] _frame;
    private DataBuffer _dataBuffer;
    private string _spectralRange;
    private float _integrationTime = 1000f;
    private float _frameRate = 100f;

    public PhotonFocusCamera(IRuntime runtime) : base(runtime)
    {
    }

    /// <summary>
    /// Null until Initialize has opened the camera.
    /// </summary>
    protected PhotonFocusLib Lib { get; private set; }

    public static IEnumerable<string> GetAvailableDevices(CommandArgs args) => PhotonFocusLib.ListDevices();

    /// <summary>
    /// In microseconds; the camera works in milliseconds.
    /// </summary>
    public override float IntegrationTime
    {
        get => Lib != null ? (float)(Lib.ExposureTimeMs * 1000) : _integrationTime;
        set
        {
            _integrationTime = value;
            if (Lib != null) Lib.ExposureTimeMs = value / 1000.0;
        }
    }

    public override float FrameRate
    {
        get => Lib != null ? (float)Lib.FrameRate : _frameRate;
        set
        {
            _frameRate = value;
            if (Lib != null) Lib.FrameRate = value;
        }
    }

    public override int ImageWidth => Lib?.Width ?? 0;
    public override int ImageHeight => Lib?.Height ?? 0;

    public override string Wavelengths => Lib == null ? "" :
        GetCustomWavelengthOrFromCamera(string.Join(";", Enumerable.Range(Lib.OffsetY, ImageHeight).Select(Lib.GetWavelengthName)));

    /// <summary>
    /// The wavelengths of every row of the binned sensor, whatever the spectral ROI.
    /// </summary>
    protected IEnumerable<string> AllWaveLengthsList => Enumerable.Range(0, Lib.MaxHeight).Select(Lib.GetWavelengthName);

    public override float MaxSignal => Lib?.MaxSignal ?? 4095;
    public override float Temperature => (float)(Lib?.Temperature ?? 0);
    public override DataSize DataSize => DataSize.Short;
    public override Interleave Interleave => Interleave.Bsq;
    public override string GetName => "PhotonFocus";
    public override string GetCameraType => GetType().ToString();

    /// <summary>
    /// The camera has no shutter to close, so it counts as always open (as InnoSpecCamera's open shutter gives true).
    /// </summary>
    public override bool Shutter => true;
    public override void OpenShutter() { }
    public override void CloseShutter() { }

    /// <summary>
    /// "offset;width" in binned spatial pixels.
    /// </summary>
    public override string SpatialROI
    {
        get => $"{Lib.OffsetX};{Lib.Width}";
        set
        {
            var (offset, size) = ParseRoi(value);
            Lib.SetSpatialRoi(offset, size);
        }
    }

    /// <summary>
    /// "offset;height" in binned sensor rows.
    /// </summary>
    public override string SpectralROI
    {
        get => $"{Lib.OffsetY};{Lib.Height}";
        set
        {
            var (offset, size) = ParseRoi(value);
            Lib.SetSpectralRoi(offset, size);
            _spectralRange = null;
        }
    }

    /// <summary>
    /// "low-high" in the unit of the wavelengths: the spectral ROI becomes the rows whose
    /// wavelength lies in the range.
    /// </summary>
    public string SpectralRange
    {
        get => _spectralRange ?? $"{Lib.GetWavelengthName(Lib.OffsetY)}-{Lib.GetWavelengthName(Lib.OffsetY + Lib.Height - 1)}";
        set
        {
            var parts = value.Split('-');
            var (first, count) = Lib.RowsInRange(DataFormat.ToNumber(parts[0]), DataFormat.ToNumber(parts[1]));
            if (count == 0)
                throw new ArgumentException($"No wavelength of the camera lies in the range {value}");
            Lib.SetSpectralRoi(first, count);
            _spectralRange = value;
        }
    }

    private static (int Offset, int Size) ParseRoi(string roi)
    {
        var parts = roi.Split(';');
        return (DataFormat.ToNumberInt(parts[0]), DataFormat.ToNumberInt(parts[1]));
    }

    /// <summary>
    /// Opens the camera named by "CameraType" (the first one when empty), then takes, in this
    /// order, the configuration, the binning, the spatial ROI, and the spectral ROI or range.
    /// </summary>
    public override void Initialize(CommandArgs arguments)
    {
        var id = arguments.GetValue("CameraType", "");
        if (string.IsNullOrEmpty(id))
            id = PhotonFocusLib.ListDevices().FirstOrDefault() ?? throw new CameraException("No PhotonFocus camera found");
        Lib?.Dispose();
        Lib = new PhotonFocusLib(id);
        SerialNo = Lib.Id;

        LoadConfigurationFromFile(arguments);
        SetBinningFromArguments(arguments);
        Lib.SetBinning(BinningSpatial, BinningSpectral);

        var spatialRoi = arguments.GetValue("SpatialRoi", "");
        if (spatialRoi.Length > 0) SpatialROI = spatialRoi;
        var spectralRoi = arguments.GetValue("SpectralRoi", "");
        if (spectralRoi.Length > 0) SpectralROI = spectralRoi;
        var spectralRange = arguments.GetValue("SpectralRange", "");
        if (spectralRange.Length > 0) SpectralRange = spectralRange;

        Lib.ExposureTimeMs = _integrationTime / 1000.0;
        Lib.FrameRate = _frameRate;
        Logger.Info($"PhotonFocus camera {id} initialized: {ImageWidth} x {ImageHeight}, binning {BinningSpatial}x{BinningSpectral}");
    }

    /// <summary>
    /// Hook for a configuration file; the plain camera has none and keeps the row index as
    /// wavelength unless WavelengthFile names one.
    /// </summary>
    protected virtual void LoadConfigurationFromFile(CommandArgs arguments)
    {
    }

    protected virtual void SetBinningFromArguments(CommandArgs arguments)
    {
        BinningSpatial = arguments.GetValueInt("BinningSpatial", 1);
        BinningSpectral = arguments.GetValueInt("BinningSpectral", 1);
    }

    /// <summary>
    /// Corrects a frame in place before it is handed on; the plain camera leaves it as it is.
    /// </summary>
    protected virtual void ApplySmileCorrection(DataBuffer dataBuffer)
    {
    }

    public override void PreCaptureFrames()
    {
        _frame = new ushort[ImageWidth * ImageHeight];
        _dataBuffer = new DataBuffer(_frame.Length * sizeof(ushort));
        Lib.StartAcquisition();
    }

    public override void CaptureFrame()
    {
        long frameNumber = Lib.Grab(_frame);
        Buffer.BlockCopy(_frame, 0, _dataBuffer.Data, 0, _dataBuffer.DataSize);
        _dataBuffer.Length = _dataBuffer.DataSize;
        ApplySmileCorrection(_dataBuffer);
        OnFrameCallback?.OnFrame(_dataBuffer, PrecisionTime.UtcTicks, frameNumber, _dataBuffer.DataSize, Temperature);
    }

    public override void PostCaptureFrames() => Lib.StopAcquisition();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            Lib?.Dispose();
        }
    }
}
