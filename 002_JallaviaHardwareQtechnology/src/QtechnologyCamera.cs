/*
 * Drives a networked hyperspectral camera, reading and writing its settings over HTTP through
 * QtechnologyClient and reading frame data over TCP through CameraFrameReader. Initialize must run
 * first, because it builds the HTTP client and applies pixel format, spectral ROI and binning.
 * PreCaptureFrames opens the frame stream, sizes one shared buffer from its FrameSize and discards
 * a configurable number of frames. CaptureFrame then reads each frame into that buffer for the
 * callback, and PostCaptureFrames closes the stream.
 */
using System.Globalization;
using System.Net.Http;

using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Qtechnology.Models;

using System;
using System.Diagnostics;

using NLog;

namespace Jallavia.Hardware.Qtechnology;

public class QtechnologyCamera : Camera, ICameraDevice
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private bool _isDisposed;

    private HttpClient _httpClient = null!;
    private QtechnologyClient _qtechnologyClient = null!;
    private Uri _hostUri = null!;
    private CameraFrameReader? _cameraFrameReader;
    private DataBuffer _frameBuffer;

    private int _skipInitialSaturatedFrameCount;
    /// <summary>
    /// Keyed by setting name. Initialize adds an entry when binning reads back differently from the
    /// request, and a binning setter that succeeds removes its entry.
    /// </summary>
    private readonly Dictionary<string, string> _listOfWarning = new();
    private string[] _allWaveLengthsList = null!;

    public QtechnologyCamera(IRuntime runtime) : base(runtime)
    {
    }

    public override bool HasIGenSettings => true;
    /// <summary>
    /// Sets the base Warnings to each entry as key=value, joined by semicolons, e.g. "Spatial
    /// Binning=Failed to set ...".
    /// </summary>
    private void PublishWarnings() => Warnings = string.Join(";", _listOfWarning.Select(kv => kv.Key + "=" + kv.Value));

    public override int BinningSpatial
    {
        get => _qtechnologyClient.GetBinningHorizontal();
        set
        {
            _qtechnologyClient.SetBinningHorizontal(value);
            _listOfWarning.Remove("Spatial Binning");
            PublishWarnings();
        }
    }
    public override int BinningSpectral
    {
        get => _qtechnologyClient.GetBinningVertical();
        set
        {
            _qtechnologyClient.SetBinningVertical(value);
            _listOfWarning.Remove("Spectral Binning");
            PublishWarnings();
        }
    }

    public override float IntegrationTime
    {
        get => _qtechnologyClient.GetSettings().Exposure[0];
        // The cast drops the fraction, so 12.7 becomes 12. While a frame stream is open, the
        // change is made inside Reconnect with the stream closed.
        set
        {
            if (_cameraFrameReader == null)
                _qtechnologyClient.SetExposure((int)value);
            else
                _cameraFrameReader.Reconnect(() => _qtechnologyClient.SetExposure((int)value));
        }
    }

    public override float FrameRate
    {
        get => _qtechnologyClient.GetFramerate();
        set => _qtechnologyClient.SetFramerate(value);
    }

    public override string SpectralROI
    {
        get => string.Join(";", _qtechnologyClient.GetSpectralRoiInUse().Select(i => i ? "1" : "0"));
        set
        {
            // Null, empty or "1" selects all bands. Otherwise each entry equal to "1" contributes
            // its index, so "1;0;1;1" sends "[0,2,3]".
            if (value is null or "" or "1")
            {
                _qtechnologyClient.SetIncludeAllBands();
            }
            else
            {
                var bands = string.Join(",", value.Split(";")
                    .Select((v, i) => (v == "1", i))
                    .Where(vi => vi.Item1)
                    .Select(vi => vi.Item2));

                _qtechnologyClient.SetBands("[" + bands + "]");
            }

            // Rebuilt from ImageHeight and Wavelengths as read back after the ROI change.
            RgbBands = Jallavia.Breeze.Api.Util.Type.RgbBands.FromDefault(new BandCount(ImageHeight), BandNames.FromSemiColonSeparatedWavelengthList(Wavelengths)).ToCommaSeparatedString();
        }
    }
    public override string AllWavelengths => string.Join(";", _allWaveLengthsList);
    public override int ImageWidth => _qtechnologyClient.GetResolution().Width;
    public override int ImageHeight => _qtechnologyClient.GetResolution().Height;
    public override string Wavelengths => string.Join(";", _qtechnologyClient.GetWavelengths().Select(w => w.ToString("#.##", CultureInfo.InvariantCulture)));
    public override float MaxSignal => _qtechnologyClient.GetMaxPixelFormatValue();
    public override float Temperature { get; }
    public override DataSize DataSize
    {
        get
        {
            var maxSignal = _qtechnologyClient.GetMaxPixelFormatValue();

            // Only a maximum of exactly 255 maps to Byte; any other maximum maps to Short.
            return maxSignal switch
            {
                255 => DataSize.Byte,
                _ =>  DataSize.Short
            };
        }
    }

    public override Interleave Interleave => Interleave.Hyperspectral;
    public override string GetName => "Qtechnology Camera";
    public override string GetCameraType => "Oculus";

    public override bool Shutter => false;

    public override void OpenShutter()
    {
        // Do nothing
    }

    public override string SpatialROI
    {
        get
        {
            var settings = _qtechnologyClient.GetSettings();

            return $"{settings.HorizontalCrop.Start};{settings.HorizontalCrop.End}";
        }
        set => _qtechnologyClient.SetHorizontalCrop(value);
    }

    /// <summary>
    /// Binning ranges come from the device, and the crop range runs from 0 to the sensor crop width
    /// in steps of 1.
    /// </summary>
    public override DataTypeSettings? GetDataTypeSettings(string propName)
    {
        switch (propName)
        {
            case "BinningHorizontal":
                var b1 = _qtechnologyClient.GetRange("binning/horizontal");
                return new DataTypeSettings(true, b1.Min, b1.Max, b1.Step);
            case "BinningVertical":
                var b2 = _qtechnologyClient.GetRange("binning/vertical");
                return new DataTypeSettings(true, b2.Min, b2.Max, b2.Step);
            case "HorizontalCrop":
                var config = _qtechnologyClient.GetConfig();
                return new DataTypeSettings(true, 0, config.Spectrograph.SensorCropWidth, 1);
            default:
                return null;
        }
    }

    public static CameraTypeItem[] GetAvailableDevices(CommandArgs args)
    {
        var host = FormatUrl(args.GetValue("Host"));

        // Any exception while probing is logged and gives an empty array, the same result as a
        // failed check.
        try
        {
            if (QtechnologyClient.VerifyCamera(host, args.ProgressManager?.Token ?? CancellationToken.None))
                return new[] { new CameraTypeItem("Oculus") };
        }
        catch (Exception e)
        {
            Logger.Warn(e);
        }

        return Array.Empty<CameraTypeItem>();
    }

    private static string FormatUrl(string host)
    {
        host = host.Replace("https://", "").Replace("http://", "");

        return "http://" + (host.EndsWith(":5000") ? host : host + ":5000");
    }

    public override void CloseShutter()
    {
        // Do nothing
    }

    public override void Initialize(CommandArgs arguments)
    {
        _hostUri = new Uri(FormatUrl(arguments.GetValue("Host")));
        _qtechnologyClient = new QtechnologyClient(_httpClient = new HttpClient { BaseAddress = _hostUri });
        _allWaveLengthsList = _qtechnologyClient.GetAllWavelengths().Select(f => f.ToString("#.##", CultureInfo.InvariantCulture)).ToArray();

        // First throws InvalidOperationException if no format matches the lowercased argument,
        // which defaults to "short".
        var pixelFormat = _qtechnologyClient.GetPixelFormat().First(p => p.DataSize == arguments.GetValue("PixelFormat", "short").ToLower());
        _qtechnologyClient.SetPixelFormat(pixelFormat);
        SpectralROI = arguments.GetValue("SpectralRoi", "1");

        int spatial = arguments.GetValueInt("BinningSpatial", 1);
        try
        {
            BinningSpatial = spatial;
        }
        catch { }

        int spectral = arguments.GetValueInt("BinningSpectral", 1);
        try
        {
            BinningSpectral = spectral;
        }
        catch { }

        // A mismatch counts as a failure whether the setter threw, with its error swallowed above,
        // or the device chose another value.
        if (BinningSpatial != spatial)
            _listOfWarning.Add("Spatial Binning", "Failed to set Spatial Binning (Horizontal)");

        if (BinningSpectral != spectral)
            _listOfWarning.Add("Spectral Binning", "Failed to set Spectral Binning (Vertical)");
        PublishWarnings();


        _skipInitialSaturatedFrameCount = arguments.GetValue("SkipInitialSaturatedFrameCount", 40);
    }

    public override void PreCaptureFrames()
    {
        FrameNumber = 0;
        // Connects to the host part of the HTTP address and resets FrameNumber for the new
        // session.
        _cameraFrameReader = new CameraFrameReader(_hostUri.Host);
        _frameBuffer = new DataBuffer(_cameraFrameReader.FrameSize);

        var count = 0;
        // Every skipped frame still passes the header checks, so a bad stream already fails here;
        // the count defaults to 40.
        for (; count < _skipInitialSaturatedFrameCount; count++)
            _cameraFrameReader.ReadFrameToBuffer(in _frameBuffer);

        Logger.Debug($"Skipped {count} frames - compensate for intensity spike when connecting new data stream");
    }

    public override void CaptureFrame()
    {
        // With no callback, no frame is read and the frame stays queued in the stream.
        if (OnFrameCallback == null)
            return;

        // The same buffer is overwritten by each read, and FrameNumber comes from the frame
        // header.
        FrameNumber = _cameraFrameReader!.ReadFrameToBuffer(in _frameBuffer);
        OnFrameCallback.OnFrame(_frameBuffer, PrecisionTime.UtcTicks, FrameNumber, 0, 0.0f);
    }

    public override void PostCaptureFrames()
    {
        _cameraFrameReader?.Dispose();
        _cameraFrameReader = null;
    }

    protected override void Dispose(bool disposing)
    {
        // The flag turns repeat calls into no-ops. Managed resources are released only when
        // disposing is true.
        if (_isDisposed)
            return;

        _isDisposed = true;

        if (disposing)
        {
            _httpClient?.Dispose();
            _cameraFrameReader?.Dispose();
            _cameraFrameReader = null;
        }

        base.Dispose(disposing);
    }
}
