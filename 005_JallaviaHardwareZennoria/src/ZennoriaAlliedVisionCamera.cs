/*
 * Extends the base camera driver with per-camera wavelength calibration read through a native
 * library call. Initialize takes the camera id from the last word of the CameraType argument and
 * has the native function fill a 512-character buffer. Negative codes listed in the switch become
 * coded exceptions; otherwise the colon-separated lines of the buffer are parsed into _userData.
 * After the base initialization, the imager's ROI height and the stored Y offset are written to
 * the camera, and the quadratic coefficients are loaded into _a, _b and _c. Wavelengths evaluates
 * that quadratic per band, and SetRgbBands picks RGB bands from the result, falling back to fixed
 * coefficients when no calibration is loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.AlliedVision;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Hardware.Zennoria;

public class ZennoriaAlliedVisionCamera(IRuntime runtime) : AlliedVisionCamera(runtime), ICameraDevice
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The native function writes ANSI text into the StringBuilder and returns 0 on success or a
    /// negative status code.
    /// </summary>
    [DllImport("ZennoriaVimbaWrapper.dll", EntryPoint = "get_zennoria_data", CharSet = CharSet.Ansi)]
    private static extern int GetUserData(string cameraId, [Out] StringBuilder destOutput);

    /// <summary>
    /// Calibration key/value pairs parsed from the native buffer in Initialize, or the fixed
    /// fallback set built in SetRgbBands.
    /// </summary>
    private Dictionary<string, string> _userData;
    private ZennoriaImagerInfo _currentImager;

    /// <summary>
    /// _a, _b and _c are the quadratic, linear and constant terms that map a sensor row to a
    /// wavelength.
    /// </summary>
    private double _a;
    private double _b;
    private double _c;
    private int _yOffset;

    public override string Wavelengths
    {
        get
        {
            var spectralBinning = BinningSpectral;
            // One entry per image row, so the list length equals ImageHeight, which
            // ConfigureWithUserDataFromCamera sets to the imager's ROI height.
            var wls = Enumerable.Range(0, ImageHeight)
                .Select(i => GetWavelengthForChannel(i, spectralBinning)).ToList();

            // The doubles are formatted with the current culture, so any decimal commas become
            // dots; this is safe because the separator is ';' and is added before the replace.
            return string.Join(';', wls).Replace(",", ".");
        }
    }

    public override string GetName => "Zennoria Allied-based";

    /// <summary>
    /// Returns the base camera type until ConfigureWithUserDataFromCamera has looked up the imager.
    /// </summary>
    public override string GetCameraType => _currentImager?.Name ?? base.GetCameraType;

    private double GetWavelengthForChannel(int bandNumber, int binningSpectral)
    {
        // Takes the middle of the sensor rows that are binned into one band. Example: _yOffset 10,
        // band 3, binning 2 gives 10 + 6 + (1 - 0.5) = 16.5; with binning 1 the centre is just
        // offset plus band.
        var centreRow = _yOffset + (bandNumber * binningSpectral) + (binningSpectral / 2d - 0.5);
        // Evaluates a·row² + b·row + c and rounds it to two decimals.
        return Math.Round((_a * Math.Pow(centreRow, 2)) + (_b * centreRow) + _c, 2);
    }

    public override void Initialize(CommandArgs arguments)
    {
        var parts = arguments.GetValueOrThrowException("CameraType").Split(" ");
        // The id is the last space-separated word, so "Name Model ID42" yields "ID42".
        var cameraId = parts[^1];

        var buffer = new StringBuilder(512);

        arguments.ProgressManager.InfoText = "Reading Zennoria specific settings from camera";
        var code = GetUserData(cameraId, buffer);

        if (code != 0)
        {
            Logger.Warn("Failed to collect data from camera, error_code=" + code);
            switch (code)
            {
                case -1:
                    throw new CodedException(CodedMessage.VimbaError, "Unexpected fault in VimbaC or driver", null, default);
                case -2:
                    throw new CodedException(CodedMessage.VimbaError, "VmbStartup() was not called before the current command", null, default);
                case -3:
                    throw new CodedException(CodedMessage.VimbaError, "The designated instance (camera, feature etc.) cannot be found", null, default);
                case -4:
                    throw new CodedException(CodedMessage.VimbaError, "The given handle is not valid", null, default);
                case -5:
                    throw new CodedException(CodedMessage.VimbaError, "Device was not opened for usage", null, default);
                case -6:
                    throw new CodedException(CodedMessage.VimbaError, "Operation is invalid with the current access mode", null, default);
                case -7:
                    throw new CodedException(CodedMessage.VimbaError, "One of the parameters is invalid (usually camera already connected to other program)", null, default);
                case -8:
                    throw new CodedException(CodedMessage.VimbaError, "The given struct size is not valid for this version of the API", null, default);
                case -9:
                    throw new CodedException(CodedMessage.VimbaError, "More data available in a string/list than space is provided", null, default);
                case -10:
                    throw new CodedException(CodedMessage.VimbaError, "Wrong feature type for this access function ", null, default);
                case -11:
                    throw new CodedException(CodedMessage.VimbaError, "The value is not valid; either out of bounds or not an increment of the minimum", null, default);
                case -12:
                    throw new CodedException(CodedMessage.VimbaError, "Timeout during wait", null, default);
                case -13:
                    throw new CodedException(CodedMessage.VimbaError, "Other error", null, default);
                case -14:
                    throw new CodedException(CodedMessage.VimbaError, "Resources not available (e.g. memory)", null, default);
                case -15:
                    throw new CodedException(CodedMessage.VimbaError, "Call is invalid in the current context (e.g. callback)", null, default);
                case -16:
                    throw new CodedException(CodedMessage.VimbaError, "No transport layers are found ", null, default);
                case -17:
                    throw new CodedException(CodedMessage.VimbaError, "API feature is not implemented", null, default);
                case -18:
                    throw new CodedException(CodedMessage.VimbaError, "API feature is not supported", null, default);
                case -19:
                    throw new CodedException(CodedMessage.VimbaError, "The current operation was not completed (e.g. a multiple registers read or write)", null, default);
                case -21:
                    throw new CodedException(CodedMessage.VimbaError, "Low level IO error in transport layer", null, default);
            }
        }

        // Only lines that contain ':' are kept. Key and value are the text before and after the
        // first colon, so text after a second colon is dropped. Only the value is trimmed, which
        // also removes a trailing '\r'. A repeated key makes ToDictionary throw.
        var lines = buffer.ToString().Split('\n');
        _userData = lines
            .Where(s => s.Contains(':'))
            .Select(s => s.Split(':'))
            .ToDictionary(s => s[0], s => s[1].Trim());

        // Throws KeyNotFoundException if the buffer had no "Imager" line. The display name is set
        // before base.Initialize and is later used to look up the imager.
        CameraDisplayName = _userData["Imager"];

        base.Initialize(arguments);
        // Runs after the base initialization because it uses ConnectedCamera and SerialNo.
        ConfigureWithUserDataFromCamera();
        // The base class sets the RGB bands before the calibration and the ROI height are applied,
        // so they are set again from the calibrated wavelengths.
        SetRgbBands();
    }

    private void ConfigureWithUserDataFromCamera()
    {
        // The imager is chosen by display name and serial number, and its ROI height sets the band
        // count returned by Wavelengths.
        _currentImager = ZennoriaImagerConfiguration.GetAlliedImager(CameraDisplayName, SerialNo);

        ConnectedCamera.SetFeatureLongValue("Height", _currentImager.RoiHeight);

        // A missing key throws here. Y_offset is parsed with the current culture, and the
        // coefficients are parsed with the invariant culture, so they need '.' decimals.
        _yOffset = int.Parse(_userData["Y_offset"]);
        _a = double.Parse(_userData["Coeff A"], CultureInfo.InvariantCulture);
        _b = double.Parse(_userData["Coeff B"], CultureInfo.InvariantCulture);
        _c = double.Parse(_userData["Coeff C"], CultureInfo.InvariantCulture);

        ConnectedCamera.SetFeatureLongValue("OffsetY", _yOffset);
    }

    protected override void SetRgbBands()
    {
        // Falls back to fixed coefficients and the camera's current OffsetY when no calibration
        // was read. These are stored in _userData and also loaded into _a, _b, _c and _yOffset.
        if (_userData?.ContainsKey("Coeff A") != true)
        {
            // The fallback coefficients are stored as strings and parsed the same way as
            // camera-supplied ones.
            Logger.Warn("Could not load camera specific setting, using default values");
            _userData = new Dictionary<string, string>
            {
                { "Coeff A", "0.0007211" },
                { "Coeff B", "4.757857" },
                { "Coeff C", "698.131" },
                { "Y_offset", ConnectedCamera.GetFeatureLongValue("OffsetY").ToString() }
            };
            _yOffset = int.Parse(_userData["Y_offset"]);
            _a = double.Parse(_userData["Coeff A"], CultureInfo.InvariantCulture);
            _b = double.Parse(_userData["Coeff B"], CultureInfo.InvariantCulture);
            _c = double.Parse(_userData["Coeff C"], CultureInfo.InvariantCulture);
        }

        // The band count and the wavelength list both come from ImageHeight, so their lengths
        // match.
        RgbBands = Jallavia.Breeze.Api.Util.Type.RgbBands.FromDefault(new BandCount(ImageHeight), BandNames.FromSemiColonSeparatedWavelengthList(Wavelengths))
            .ToCommaSeparatedString();
    }

    /// <summary>
    /// The new modifier hides the base static method, and each device item from the base listing is
    /// wrapped in a new CameraTypeItem.
    /// </summary>
    public static new CameraTypeItem[] GetAvailableDevices(CommandArgs args)
    {
        return AlliedVisionCamera.GetAvailableDevices(args).Select(c =>
            new CameraTypeItem(c)
        ).ToArray();
    }
}
