/*
 * Looks up per-model imager settings (display name, ROI size, spectral binning, band order) for
 * two camera families. The table is read lazily on the first lookup from zennoria_imagers.json in
 * the application base directory, or from the embedded JSON if that file is absent. Basler entries
 * are keyed by a byte code and Allied entries by a model-name string. An unknown key throws a
 * CodedException. Clear swaps in a fresh Lazy so the next lookup reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;
using System.Text.Json;

namespace Jallavia.Hardware.Zennoria
{
    public static class ZennoriaImagerConfiguration
    {
        /// <summary>
        /// Only used to report a missing configuration file.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Fallback configuration used when zennoria_imagers.json is not found.
        /// </summary>
        private const string DefaultConfigJson = """
        {
          "BaslerImagers": {
            "0": { "Name": "Pika L", "RoiWidth": 900, "RoiHeight": 600, "SpectralBinning": 2, "ReverseBands": false },
            "8": { "Name": "Pika LF", "RoiWidth": 720, "RoiHeight": 480, "SpectralBinning": 2, "ReverseBands": false },
            "10": { "Name": "Pika L", "RoiWidth": 900, "RoiHeight": 600, "SpectralBinning": 2, "ReverseBands": false },
            "11": { "Name": "Pika XC2", "RoiWidth": 1600, "RoiHeight": 924, "SpectralBinning": 2, "ReverseBands": true },
            "16": { "Name": "Pika UV", "RoiWidth": 1500, "RoiHeight": 1080, "SpectralBinning": 4, "ReverseBands": false },
            "17": { "Name": "Pika L-GigE", "RoiWidth": 900, "RoiHeight": 600, "SpectralBinning": 2, "ReverseBands": false }
          },
          "AlliedImagers": {
            "Pika IR": { "Name": "Pika IR", "RoiWidth": 320, "RoiHeight": 168, "SpectralBinning": 1, "ReverseBands": false },
            "Pika NIR320": { "Name": "Pika IR", "RoiWidth": 320, "RoiHeight": 168, "SpectralBinning": 1, "ReverseBands": false },
            "Pika NIR": { "Name": "Pika IR", "RoiWidth": 320, "RoiHeight": 168, "SpectralBinning": 1, "ReverseBands": false },
            "Pika IR+": { "Name": "Pika IR+", "RoiWidth": 640, "RoiHeight": 336, "SpectralBinning": 1, "ReverseBands": false },
            "Pika IR rev2": { "Name": "Pika IR", "RoiWidth": 320, "RoiHeight": 172, "SpectralBinning": 1, "ReverseBands": false },
            "Pika IR+ rev2": { "Name": "Pika IR+", "RoiWidth": 640, "RoiHeight": 344, "SpectralBinning": 1, "ReverseBands": false },
            "Pika IR L": { "Name": "Pika IR L", "RoiWidth": 320, "RoiHeight": 240, "SpectralBinning": 1, "ReverseBands": false },
            "Pika IR L+": { "Name": "Pika IR L+", "RoiWidth": 640, "RoiHeight": 478, "SpectralBinning": 1, "ReverseBands": false }
          }
        }
        """;

        // Loaded lazily on first use; reload from disk by calling Clear()
        private static Lazy<ZennoriaImagerConfig> _config = new(LoadFromFile);

        /// <summary>
        /// Runs at most once per Lazy instance. If it throws, the default Lazy mode caches the
        /// exception, so later lookups rethrow it until Clear is called.
        /// </summary>
        private static ZennoriaImagerConfig LoadFromFile()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var path = Path.Combine(dir, "zennoria_imagers.json");

            if (!File.Exists(path))
            {
                Logger.Warn("Could not find zennoria_imagers.json at {Path}, using default config", path);
                // A missing file is only a warning, so lookups still work from the built-in table.
                return LoadFromJson(DefaultConfigJson);
            }

            return LoadFromJson(File.ReadAllText(path));
        }

        private static ZennoriaImagerConfig LoadFromJson(string json)
        {
            // Case-insensitive matching applies to property and constructor-parameter names only.
            // Dictionary keys such as Allied model names still match exactly. Basler keys are JSON
            // strings converted to byte, so "11" becomes 11 and a key above 255 makes
            // deserialization fail.
            return JsonSerializer.Deserialize<ZennoriaImagerConfig>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        /// <summary>
        /// Look up a Basler imager by its 8-bit imager code.
        /// </summary>
        public static ZennoriaImagerInfo GetBaslerImager(byte code, string serialNumber = null)
        {
            // The first call here triggers LoadFromFile.
            if (_config.Value.BaslerImagers.TryGetValue(code, out var info))
                return info;

            // The serial number only enriches the message, e.g. "No imager with code 5 found, S/N
            // X".
            throw new CodedException(CodedMessage.ZennoriaError,
                $"No imager with code {code} found" + (serialNumber != null ? $", S/N {serialNumber}" : ""));
        }

        /// <summary>
        /// Look up an Allied Vision imager by its deviceModelName.
        /// </summary>
        public static ZennoriaImagerInfo GetAlliedImager(string name, string serialNumber = null)
        {
            // The name must match the JSON key exactly, including case and spacing, e.g. "Pika IR+
            // rev2".
            if (_config.Value.AlliedImagers.TryGetValue(name, out var info))
                return info;

            throw new CodedException(CodedMessage.ZennoriaError,
                "No imager with code " + name + " found" + (serialNumber != null ? $", S/N {serialNumber}" : ""));
        }

        /// <summary>Force reload from disk on next access (useful if the file is swapped at runtime).</summary>
        public static void Clear()
        {
            // Lookups already holding the old Lazy keep using the old table. Any later access
            // reloads from disk.
            _config = new Lazy<ZennoriaImagerConfig>(LoadFromFile);
        }

        /// <summary>
        /// Deserialized through this positional constructor, so the JSON section names must map to
        /// these parameter names.
        /// </summary>
        private record ZennoriaImagerConfig(
            Dictionary<byte, ZennoriaImagerInfo> BaslerImagers,
            Dictionary<string, ZennoriaImagerInfo> AlliedImagers);
    }
}
