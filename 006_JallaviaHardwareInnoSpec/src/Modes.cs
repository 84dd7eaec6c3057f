/*
 * Reads the "modes" table from a parsed TOML model. Each mode key has the form spectral x spatial
 * binning, such as "2x1". Each mode holds four wavelength_calibration numbers, sixteen
 * smile_correction numbers and an optional name, and the default mode comes from
 * image.default_mode. Without a modes table, the key list and default mode are empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Tomlyn;
using Tomlyn.Model;

namespace Jallavia.Hardware.InnoSpec;

public class Modes
{
    public List<string> ModeKeys { get; }

    public Modes(string modelFilePath) : this(
        TomlSerializer.Deserialize<TomlTable>(File.ReadAllText(modelFilePath)))
    { }

    public Modes(TomlTable model)
    {
        if (model == null || !model.ContainsKey("modes"))
        {
            ModeKeys = [];
            _modesTable = null;
            DefaultMode = string.Empty;
            return;
        }

        // DefaultMode is set before the keys are built, because ToModeKey compares each key
        // against it to add the default tag.
        DefaultMode = ((TomlTable)model["image"])["default_mode"].ToString();
        _modesTable = (TomlTable)model["modes"];
        ModeKeys = _modesTable.Select(ToModeKey).ToList();
    }
    
    /// <summary>
    /// Splits on "x", so "2x1" gives spectral 2 and spatial 1.
    /// </summary>
    public static (int spectralBinning, int spatialBinning) GetBinningFromMode(string modeKey)
    {
        return (int.Parse((modeKey.Split("x")[0])), int.Parse((modeKey.Split("x")[1])));
    }

    /// <summary>
    /// A mode "2x1" with no name that is also the default gives "2x1#SpectralBinning = 2,
    /// SpatialBinning = 1#default"; any other mode has an empty last field.
    /// </summary>
    private string ToModeKey(KeyValuePair<string, object> kv)
    {
        string name;

        if (((TomlTable)kv.Value).TryGetValue("name", out var nameObject))
        {
            name = nameObject.ToString();
        }
        else
        {
            var binning = kv.Key.Split("x");
            name = $"SpectralBinning = {binning[0]}, SpatialBinning = {binning[1]}";
        }

        var tag = kv.Key == DefaultMode ? "default" : "";

        return $"{kv.Key}#{name}#{tag}";
    }
		
    /// <summary>
    /// Throws ArgumentException for unknown modes. Each of the first four entries is converted to
    /// an invariant-culture string and parsed with ToNumber.
    /// </summary>
    public WavelengthCalibration GetWavelengthCalibrationFromModeId(string requestedModeId)
    {
        if (!_modesTable.ContainsKey(requestedModeId))
        {
            throw new ArgumentException($"Mode not available in configuration file: {requestedModeId}");
        }
        var mode = (TomlTable)_modesTable[requestedModeId];

        var wavelengthCalibration = new double[4];
        var wavelengthCalibrationArray = (TomlArray)mode["wavelength_calibration"];
        for (int i = 0; i < 4; i++)
        {
            wavelengthCalibration[i] = Convert.ToString(wavelengthCalibrationArray[i], CultureInfo.InvariantCulture).ToNumber();
        }

        return new WavelengthCalibration(wavelengthCalibration);
    }

    /// <summary>
    /// The name falls back to the mode id when the mode has no "name" entry.
    /// </summary>
    public Mode GetModeFromId(string requestedModeId, int width, int height)
    {
        if (!_modesTable.ContainsKey(requestedModeId))
        {
            throw new ArgumentException($"Mode not available in configuration file: {requestedModeId}");
        }
        
        var mode = (TomlTable)_modesTable[requestedModeId];
        var name = requestedModeId;

        if (mode.TryGetValue("name", out var nameObject))
        {
            name = nameObject.ToString();
        }
            
        return new Mode(name, requestedModeId, GetSmilesCorrection(mode, width, height), GetWavelengthCalibrationFromModeId(requestedModeId));
    }

    /// <summary>
    /// Indexes the modes table directly and builds the correction from that mode's table.
    /// </summary>
    public SmilesCorrection GetSmilesCorrectionFromModeId(string modeId,  int width, int height)
    {
        return GetSmilesCorrection((TomlTable)_modesTable[modeId], width, height);
    }
    
    /// <summary>
    /// Reads exactly the first sixteen entries of smile_correction, converted in the same way as
    /// the wavelength calibration.
    /// </summary>
    private static SmilesCorrection GetSmilesCorrection(TomlTable modeTable, int width, int height)
    {
        var scArray = new double[16];
        var array = (TomlArray)modeTable["smile_correction"];
        for (int i = 0; i < 16; i++)
        {
            scArray[i] = Convert.ToString(array[i], CultureInfo.InvariantCulture).ToNumber();
        }

        return new SmilesCorrection(scArray, width, height);
    }

    private readonly TomlTable _modesTable;
    public readonly string DefaultMode;

    public record WavelengthCalibration(double A, double B, double C, double D)
    {
        /// <summary>
        /// Takes the first four list entries as A, B, C and D in that order.
        /// </summary>
        public WavelengthCalibration(IReadOnlyList<double> wavelengthCalibration) : this(wavelengthCalibration[0], wavelengthCalibration[1],
            wavelengthCalibration[2], wavelengthCalibration[3]) { }
    }
    
    public record Mode(string Name, string Id, SmilesCorrection SmilesCorrection, WavelengthCalibration WavelengthCalibration);

}
