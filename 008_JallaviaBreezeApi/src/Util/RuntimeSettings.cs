/*
 * Holds server ports and runtime switches with built-in defaults, which the constructor can
 * override from the first 'server' element of an XML properties file whose root is 'root'. Child
 * elements are matched by name, unknown ones are ignored, and any that are missing keep their
 * defaults.
 */
using System.Xml;

namespace Jallavia.Breeze.Api.Util
{
    public class RuntimeSettings
    {
        public int CommandPort { get; set; } = 2000;
        public int EventPort { get; set; } = 2500;
        public int StreamPort { get; set; } = 3000;

        public RuntimeSettings()
        {
        }

        public RuntimeSettings(string propertiesFilePath)
        {
            var nodeList = XmlProperties.XmlParserHelper.GetNodeList(
                XmlProperties.XmlParserHelper.ParseXmlRootFromFile(propertiesFilePath, "root"),
                "server", null);
            if (nodeList.Count > 0)
            {
                foreach (XmlNode childNode in nodeList[0].ChildNodes)
                {
                    switch (childNode.Name)
                    {
                        case "commandPort":
                            // ToNumberInt turns unparsable text into 0, not the default port, and
                            // truncates decimals; a comma counts as a decimal point, so 2000,9
                            // gives 2000.
                            CommandPort = RtDataFormat.ToNumberInt(childNode.InnerText);
                            break;
                        case "eventPort":
                            EventPort = RtDataFormat.ToNumberInt(childNode.InnerText);
                            break;
                        case "streamPort":
                            StreamPort = RtDataFormat.ToNumberInt(childNode.InnerText);
                            break;
                        case "useHardwareAcceleration":
                            // bool.Parse accepts only true or false, ignoring case and surrounding
                            // whitespace, and throws on anything else.
                            UseHardwareAcceleration = bool.Parse(childNode.InnerText);
                            break;
                        case "saveOnnxInputImages":
                            SaveOnnxInputImages = bool.Parse(childNode.InnerText);
                            break;
                        case "sampleAverageSource":
                            Source = EnumUtil.ToEnum(childNode.InnerText, SampleAverageSource.MEMORY);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Has no setter, so only the constructor can set it; otherwise it stays false.
        /// </summary>
        public bool UseHardwareAcceleration { get; }
        public bool SaveOnnxInputImages { get; set; }

        public SampleAverageSource Source { get; set; }

        /// <summary>
        /// A boolean view of Source: true maps to DISK_READ and false to MEMORY. Source starts as
        /// MEMORY, the enum's first value.
        /// </summary>
        public bool DiskMode
        {
            get => Source == SampleAverageSource.DISK_READ;
            set => Source = value ? SampleAverageSource.DISK_READ : SampleAverageSource.MEMORY;
        }

        public enum SampleAverageSource
        {
            MEMORY,
            DISK_READ
        }
    }
}
