/*
 * Extends the PhotonFocus camera with an optional TOML model file that is named by ConfigFilePath.
 * With a model file, device info, wavelength coefficients, binning, smile correction and the
 * spectral range all come from the selected mode, and base configuration loading is skipped.
 * Without one, smile correction is off and the range defaults to 950–1700. The smile map is
 * rebuilt on Initialize and whenever the spatial ROI or spectral range changes, and it is applied
 * in place to each frame buffer. Metadata reports how much of the wavelength list falls outside
 * the spectral range at each end.
 */
using System;
using System.IO;
using System.Linq;
using NLog;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.PhotonFocus;
using Tomlyn;
using Tomlyn.Model;

namespace Jallavia.Hardware.InnoSpec;

public class InnoSpecPhotonFocusCamera : PhotonFocusCamera, ICameraDevice
{
    /// <summary>
    /// Starts with the defaults "RedEye" and "N/A" and is replaced only when a model file is
    /// loaded.
    /// </summary>
    private InnoSpecDeviceInfo _deviceInfo = new();
    private SmilesCorrection _smilesCorrection;

    private float _spectralLow;
    private float _spectralHigh;
    private bool _usingConfig;
    
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public InnoSpecPhotonFocusCamera(IRuntime runtime) : base(runtime)
    {
    }
    
    public override string GetName => "INNO-SPEC RedEye";

    public override string SpatialROI
    {
        get => base.SpatialROI;
        set
        {
            base.SpatialROI = value;
            // Rebuilds the smile map for the new region so that later frames are corrected with
            // the current offsets; this does nothing when no model file is in use.
            _smilesCorrection?.CalculateSmilesMap(ImageWidth, ImageHeight, Lib.OffsetX, Lib.OffsetY);
        }
    }

    public override string SpectralROI
    {
        get => base.SpectralROI;
        set
        {
            // With a model file the spectral ROI stays as the mode defines it, and the request is
            // only logged.
            if (_usingConfig)
            {
                Logger.Info("Setting MROI not supported in combination with config file");
                return;
            }
            base.SpectralROI = value;
        }
    }
    
    public string SpectralRange
    {
        get => base.SpectralRange;
        set
        {
            // A new range changes the sensor window, so the smile map is recomputed from the
            // library's current size and offsets.
            base.SpectralRange = value;
            _smilesCorrection?.CalculateSmilesMap(Lib.Width, Lib.Height, Lib.OffsetX, Lib.OffsetY);
        }
    }
    
    public override int BinningSpectral { get; set; }

    public new static CameraTypeItem[] GetAvailableDevices(CommandArgs args)
    {
        // Takes the base device list and wraps each entry in a new CameraTypeItem.
        return PhotonFocusCamera.GetAvailableDevices(args).Select(c => new CameraTypeItem(c)).ToArray();
    }

    /// <summary>
    /// Returns an empty array when no config path is given; otherwise it returns keys in the
    /// "key#name#tag" form built by Modes.
    /// </summary>
    public static string[] GetModes(CommandArgs arguments)
    {
        var modelFilePath = arguments.GetValue("ConfigFilePath", "");
        if (string.IsNullOrEmpty(modelFilePath))
        {
            return [];
        }
        var modes = new Modes(modelFilePath);
        return modes.ModeKeys.ToArray();
    }
    
    /// <summary>
    /// The presence of a config path decides the whole path: with one, the base loader is never
    /// called.
    /// </summary>
    protected override void LoadConfigurationFromFile(CommandArgs arguments)
    {
        var modelFilePath = arguments.GetValue<string>("ConfigFilePath", "");
        _usingConfig = !string.IsNullOrEmpty(modelFilePath);
        if (_usingConfig)
        {
            LoadConfigFile(arguments);
            return;
        }

        _smilesCorrection = null;
        _spectralLow = 950;
        _spectralHigh = 1700;
        base.LoadConfigurationFromFile(arguments);
    }

    /// <summary>
    /// With a model file, lists wavelength names for rows OffsetY to OffsetY + ImageHeight - 1 in
    /// reverse order; for example, offset 10 and height 3 give the names for rows 12, 11 and 10.
    /// </summary>
    public override string Wavelengths => _usingConfig ? string.Join(";", Enumerable.Range(Lib.OffsetY, ImageHeight).Reverse().Select(Lib.GetWavelengthName)) : base.Wavelengths;

    protected override void SetBinningFromArguments(CommandArgs arguments)
    {
        // Binning is either part of the HardwareConfiguration or in the ModeId from the model toml
        // The model toml is correct for binning and calculating the SmileMap, so the HardwareConfiguration is not used
        if (_smilesCorrection == null)
        {
            base.SetBinningFromArguments(arguments);
        }
    }

    /// <summary>
    /// ModeId falls back to the file's default mode. Binning is set before the smile correction is
    /// built because that correction takes ImageWidth and ImageHeight.
    /// </summary>
    private void LoadConfigFile(CommandArgs arguments)
    {
        var modelFilePath = arguments.GetValue("ConfigFilePath");
        var model = TomlSerializer.Deserialize<TomlTable>(File.ReadAllText(modelFilePath));

        _deviceInfo = new InnoSpecDeviceInfo(model);
        
        var modes = new Modes(model);
        var modeId = arguments.GetValue("ModeId", modes.DefaultMode);
        
        var (a, b, c, d) = modes.GetWavelengthCalibrationFromModeId(modeId);
        // The null-conditional skips the coefficients if Lib does not exist yet.
        Lib?.SetWavelengthCoefficients(a, b, c, d);
        
        var (spectralBinning, spatialBinning) = Modes.GetBinningFromMode(modeId);
        BinningSpatial = spatialBinning;
        BinningSpectral = spectralBinning;
        
        _smilesCorrection = modes.GetSmilesCorrectionFromModeId(modeId, ImageWidth, ImageHeight);

        // Expects "low-high", so "950-1700" gives 950 and 1700.
        var spectralRange = ((TomlTable)model["image"])["spectral_range"].ToString();
        _spectralLow = spectralRange.Split("-")[0].ToNumberFloat();
        _spectralHigh = spectralRange.Split("-")[1].ToNumberFloat();
    }

    /// <summary>
    /// The base runs first so that Lib's size and offsets are current before the smile map is
    /// computed.
    /// </summary>
    public override void Initialize(CommandArgs arguments)
    {
        base.Initialize(arguments);
        _smilesCorrection?.CalculateSmilesMap(Lib.Width, Lib.Height, Lib.OffsetX, Lib.OffsetY);
    }

    public override void AddSpecificProperties(MetaDictionary dictionary)
    {
        base.AddSpecificProperties(dictionary);

        var (excludedPercentageLow, excludedPercentageHigh) = GetPercentExcluded();
        
        dictionary.Add("ExcludeWavelengthsBeginningPercent", RtDataFormat.ToString(excludedPercentageLow, 6));
        dictionary.Add("ExcludeWavelengthsEndPercent", RtDataFormat.ToString(excludedPercentageHigh, 6));
        
    }
    
    /// <summary>
    /// With 100 wavelengths, if the first value at or above the low limit is at index 5, low is 5%.
    /// If the last value at or below the high limit is at index 89, 10 entries lie beyond it, so
    /// high is 10%. If no value matches, that side is 0.
    /// </summary>
    private (float Low, float High) GetPercentExcluded()
    {
        var floatList = AllWaveLengthsList.Select(RtDataFormat.ToNumberFloat).ToList();
        // Compute Low as percentage from beginning
        int idxLow = floatList.FindIndex(w => w >= _spectralLow);
        float low = 0f;
        if (idxLow != -1)
        {
            low = (float)idxLow / floatList.Count * 100f;
        }

        // Compute High as percentage from end
        int idxHighFromEnd = floatList.FindLastIndex(w => w <= _spectralHigh);
        float high = 0f;
        if (idxHighFromEnd != -1)
        {
            int excludedFromEnd = floatList.Count - idxHighFromEnd - 1;
            high = (float)excludedFromEnd / floatList.Count * 100f;
        }

        return (low, high);
    }

    

    /// <summary>
    /// Without a model file frames pass through unchanged. Otherwise the corrected frame is written
    /// back into the same buffer from offset 0, for FrameSize times the integer value of DataType.
    /// </summary>
    protected override void ApplySmileCorrection(DataBuffer dataBuffer)
    {
        if (_smilesCorrection == null) return;
        
        var newFrame = _smilesCorrection.Apply(in dataBuffer);
        newFrame.WriteToBufferInRowMajorFormat(dataBuffer.Data, 0, 0, newFrame.FrameSize * (int)newFrame.DataType);
    }
    public override string FormattedCameraType => _deviceInfo.Type;
    public override string SerialNo => _deviceInfo.SerialNo;

    /// <summary>
    /// Reads the keys type, serialno, detector_serialno and spectrograph_serial from the [device]
    /// table. A missing model, table or key leaves that property at its default.
    /// </summary>
    private class InnoSpecDeviceInfo
    {
        public string Type { get; } = "RedEye";
        public string SerialNo { get; } = "N/A";
        public string DetectorSerialNo { get; } = "N/A";
        public string SpectralGraphSerialNo { get; } = "N/A";
        
        public InnoSpecDeviceInfo()
        {
        }
        
        public InnoSpecDeviceInfo(TomlTable model)
        {
            if (model == null || !model.TryGetValue("device", out var deviceObject))
            {
                return;
            }

            var device = (TomlTable)deviceObject;

            if (device.TryGetValue("type", out var typeObject))
            {
                Type = typeObject.ToString();
            }

            if (device.TryGetValue("serialno", out var serialNoObject))
            {
                SerialNo = serialNoObject.ToString();
            }
            
            if (device.TryGetValue("detector_serialno", out var detectorSerialNoObject))
            {
                DetectorSerialNo = detectorSerialNoObject.ToString();
            }
            
            if (device.TryGetValue("spectrograph_serial", out var spectrographSerialObject))
            {
                SpectralGraphSerialNo = spectrographSerialObject.ToString();
            }
        }
    }
}
