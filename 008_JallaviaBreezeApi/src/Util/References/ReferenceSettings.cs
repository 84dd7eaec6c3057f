/*
 * Stores two initial white-reference readings, external and internal, in an XML file: the
 * constructor loads them when the file exists, Save writes both back, and their ratio becomes a
 * factor once both are positive.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Util.References;

public class ReferenceSettings
{
    private readonly string _file;

    public ReferenceSettings(string file)
    {
        _file = file;
        // A missing file leaves both values at zero, so HasInternalFactor stays false until they
        // are set.
        if (!File.Exists(file))return;
        // Only the first settings node is read, and child elements with other names are ignored.
        foreach (var node in XmlParserHelper.GetNodeList(XmlParserHelper.ParseXmlRootFromFile(file, "reference"),
                     "settings")[0].ChildNodes)
        if (node is XmlNode xmlNode)
            if (xmlNode.Name.Equals("initialExternalWhiteReference"))
                InitialExternalWhiteReference = RtDataFormat.ToNumber(xmlNode.InnerText);
            else if (xmlNode.Name.Equals("initialInternalWhiteReference"))
                InitialInternalWhiteReference = RtDataFormat.ToNumber(xmlNode.InnerText);
    }

    public void Save()
    {
        var xmlDocument = new XmlDocument();
        var rootNode = XmlParserHelper.AddElement(XmlParserHelper.AddRoot("reference", xmlDocument), "settings");
        // Invariant culture writes a decimal point whatever the current locale.
        XmlParserHelper.AddElement(rootNode,
            "initialExternalWhiteReference",
            InitialExternalWhiteReference.ToString(CultureInfo.InvariantCulture));
        XmlParserHelper.AddElement(rootNode,
            "initialInternalWhiteReference",
            InitialInternalWhiteReference.ToString(CultureInfo.InvariantCulture));
        // The parent folder is created first so saving to a new location does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        XmlParserHelper.Save(_file, xmlDocument);
    }

    public double InitialExternalWhiteReference { get; set; }
    public double InitialInternalWhiteReference { get; set; }
    public bool HasInternalFactor => InitialExternalWhiteReference > 0 && InitialInternalWhiteReference > 0;
    /// <summary>
    /// For example, external 1200 and internal 800 give 1.5.
    /// </summary>
    public float InternalFactor => (float)(InitialExternalWhiteReference / InitialInternalWhiteReference);
}
