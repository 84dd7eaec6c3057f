using System;
using System.IO;
using System.Xml;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util
{
    /// <summary>
    /// Reference and measurement settings from the "measurement" element below the "root" element
    /// of the workspace properties file (BreezeProperties.xml). Missing entries keep their defaults:
    /// references never expire, 100 dark and 100 white frames, quality check on.
    /// </summary>
    public class MeasurementSettings : IMeasurementSettings
    {
        private readonly string _propertiesFilePath;

        /// <summary>
        /// How long a dark reference stays valid (entry "darkReferenceValid" in minutes); null: no limit.
        /// </summary>
        public TimeSpan? DarkReferenceValid { get; set; }

        public TimeSpan? WhiteReferenceValid { get; set; }

        /// <summary>
        /// When the capture settings last changed for the dark (white) reference; references taken
        /// before that are no longer valid.
        /// </summary>
        public DateTime DarkRefCaptureChanged { get; set; } = DateTime.MinValue;

        public DateTime WhiteRefCaptureChanged { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Build the white reference from a new dark reference and the stored white intensity.
        /// </summary>
        public bool UseWhiteRefIntensity { get; set; }

        public int DarkReferenceFrames { get; set; } = 100;

        public int WhiteReferenceFrames { get; set; } = 100;

        /// <summary>
        /// Share of the line width at each edge left out of the white intensity check, in percent.
        /// </summary>
        public float EdgePercent { get; set; } = 10;

        /// <summary>
        /// Largest allowed variation of a reference over its lines, as a fraction.
        /// </summary>
        public float MaxLineVariation { get; set; } = 0.1f;

        public bool QualityCheckEnabled { get; set; } = true;

        public bool ReferenceCacheIntegrationTimeCheck { get; set; } = true;

        public int ReferenceFilesToKeepCount { get; set; } = 10;

        public int MultiCameraMaxAllowedDrift { get; set; } = 10;

        public MeasurementSettings()
        {
        }

        public MeasurementSettings(string propertiesFilePath)
        {
            _propertiesFilePath = propertiesFilePath;
            Reload();
        }

        /// <summary>
        /// Reads the properties file again (nothing happens without one).
        /// </summary>
        public void Reload()
        {
            if (_propertiesFilePath == null || !File.Exists(_propertiesFilePath)) return;
            var nodeList = XmlProperties.XmlParserHelper.GetNodeList(
                XmlProperties.XmlParserHelper.ParseXmlRootFromFile(_propertiesFilePath, "root"), "measurement");
            if (nodeList.Count == 0) return;
            foreach (XmlNode node in nodeList[0].ChildNodes)
            {
                var text = node.InnerText;
                switch (node.Name)
                {
                    case "darkReferenceValid":
                        DarkReferenceValid = Minutes(text);
                        break;
                    case "whiteReferenceValid":
                        WhiteReferenceValid = Minutes(text);
                        break;
                    case "darkRefCaptureChanged":
                        DarkRefCaptureChanged = DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "whiteRefCaptureChanged":
                        WhiteRefCaptureChanged = DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "useWhiteRefIntensity":
                        UseWhiteRefIntensity = bool.Parse(text);
                        break;
                    case "darkReferenceFrames":
                        DarkReferenceFrames = RtDataFormat.ToNumberInt(text);
                        break;
                    case "whiteReferenceFrames":
                        WhiteReferenceFrames = RtDataFormat.ToNumberInt(text);
                        break;
                    case "edgePercent":
                        EdgePercent = RtDataFormat.ToNumberFloat(text);
                        break;
                    case "maxLineVariation":
                        MaxLineVariation = RtDataFormat.ToNumberFloat(text);
                        break;
                    case "qualityCheckEnabled":
                        QualityCheckEnabled = bool.Parse(text);
                        break;
                    case "referenceCacheIntegrationTimeCheck":
                        ReferenceCacheIntegrationTimeCheck = bool.Parse(text);
                        break;
                    case "referenceFilesToKeepCount":
                        ReferenceFilesToKeepCount = RtDataFormat.ToNumberInt(text);
                        break;
                    case "multiCameraMaxAllowedDrift":
                        MultiCameraMaxAllowedDrift = RtDataFormat.ToNumberInt(text);
                        break;
                }
            }
        }

        private static TimeSpan? Minutes(string text)
        {
            var minutes = RtDataFormat.ToNumber(text);
            return double.IsNaN(minutes) || minutes <= 0 ? null : TimeSpan.FromMinutes(minutes);
        }

        /// <summary>
        /// Frames captured for a dark reference: the setting, at least one. A camera that averages
        /// frames itself delivers each frame from FramesToAverage captures, so fewer are needed.
        /// </summary>
        public FrameCount RealDarkReferenceFrames(ICamera camera) => RealFrames(DarkReferenceFrames, camera);

        public FrameCount RealWhiteReferenceFrames(ICamera camera) => RealFrames(WhiteReferenceFrames, camera);

        private static FrameCount RealFrames(int frames, ICamera camera) =>
            new(Math.Max(1, frames / Math.Max(1, camera?.FramesToAverage ?? 1)));
    }
}
