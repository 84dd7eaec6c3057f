/*
 * Loads camera settings from an XML file into up to ten slots. Each slot holds the camera elements
 * of one group element. MultiCameraSettings reads the file only when its last write time differs
 * from the time it last loaded. LoadCameras then fills every slot from the matching group element,
 * or sets the slot to null. Each CameraSettings turns the children of its group into CameraSetting
 * subclasses chosen by element name, and records which one the selected attribute names. The
 * CameraSetting base constructor parses the common elements into typed properties and passes every
 * other element to the subclass, which copies the names it accepts into the Arguments map under
 * new keys.
 */
using Jallavia.Breeze.Api.Util.Type;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using NLog;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime;

/// <summary>
/// Settings is indexed by camera id: slot 0 is read from the cameras element and slot n from
/// cameras followed by n+1. A program with one camera group therefore uses only slot 0.
/// </summary>
public class MultiCameraSettings
{
    /// <summary>
    /// Sets both the length of Settings and how many group elements LoadCameras looks for. Group
    /// elements numbered beyond cameras10 are ignored.
    /// </summary>
    public const int MaxCameras = 10;

    /// <summary>
    /// Passed unchanged to every CameraSettings that LoadCameras builds, and from there to each
    /// camera; it may be null.
    /// </summary>
    private readonly string _workspacePath;
    private readonly string _filePath;

    /// <summary>
    /// Last write time of the file as of the most recent load. It starts at DateTime's default, so
    /// the first Reload reads the file.
    /// </summary>
    private DateTime _modification;

    /// <summary>
    /// Readonly fixes only the array reference; LoadCameras overwrites the elements on every load.
    /// </summary>
    public readonly CameraSettings[] Settings = new CameraSettings[MaxCameras];

    /// <summary>
    /// Leaves _filePath null, so Reload reads nothing and every slot stays null until LoadCameras
    /// is called with a root node.
    /// </summary>
    public MultiCameraSettings()
    {
    }

    /// <summary>
    /// Loads at once. Any exception raised while loading propagates out of the constructor, for
    /// example from bool.Parse on a bad dataCallback value.
    /// </summary>
    public MultiCameraSettings(string filePath, string workspacePath = null)
    {
        _filePath = filePath;
        _workspacePath = workspacePath;
        Reload();
    }

    /// <summary>
    /// Returns this so calls can be chained. When the timestamp is unchanged, the current Settings
    /// are kept untouched.
    /// </summary>
    public MultiCameraSettings Reload()
    {
        if (_filePath == null)
        {
            return this;
        }

        DateTime newModification = System.IO.File.GetLastWriteTime(_filePath);
        if (newModification == _modification)
        {
            return this;
        }

        // The timestamp is stored before parsing. If a load throws, later calls therefore return
        // early without retrying until the file is written again.
        _modification = newModification; // Update before we do heavy lifting
        // The document root must be named root, and the returned node is what LoadCameras searches
        // for group elements.
        XmlNode rootNode = XmlParserHelper.ParseXmlRootFromFile(_filePath, "root");
        return LoadCameras(rootNode);
    }

    /// <summary>
    /// Public, so a caller can load from a node it already holds. It replaces all ten slots, so a
    /// slot whose group is missing from the new node becomes null even if it held settings before.
    /// </summary>
    public MultiCameraSettings LoadCameras(XmlNode rootNode)
    {
        for (var cameraId = 0; cameraId < MaxCameras; cameraId++)
        {
            // cameraId 0 reads cameras, cameraId 1 reads cameras2 and cameraId 9 reads cameras10.
            // No element named cameras1 is ever looked up.
            IList<XmlNode> camerasNodeList = XmlParserHelper.GetNodeList(rootNode, "cameras" + (cameraId > 0 ? $"{cameraId + 1}" : ""));
            // Only the first matching group element is used and later duplicates are ignored. The
            // id passed on is the zero-based slot index, not the suffix of the element name:
            // cameras3 gives id 2.
            Settings[cameraId] = camerasNodeList.Count > 0 ? new CameraSettings(camerasNodeList[0], _workspacePath, cameraId) : null;
        }
        return this;
    }

    /// <summary>
    /// Holds the cameras of one group in document order, together with the enum value of the
    /// selected one.
    /// </summary>
    public sealed class CameraSettings
    {
        /// <summary>
        /// Filled only by the XML constructor; the parameterless one leaves it empty, so
        /// SelectedCamera is then null.
        /// </summary>
        private readonly List<CameraSetting> _cameras = [];

        public CameraSettings()
        {
        }

        public CameraSettings(XmlNode node, string workspacePath, int cameraId)
        {
            // An unrecognised selected value becomes Setting.None. No subclass reports None as its
            // Name, so SelectedCamera is then null.
            SelectedCameraSetting = ParseSetting(XmlParserHelper.GetAttribute(node, "selected", null));
            _cameras.Clear();
            // Comment and text nodes, and elements whose names match no Setting member, give null
            // from ParseCamera and are skipped.
            foreach (XmlNode child in node.ChildNodes)
            {
                _logger.Trace("Parsing: " + child.LocalName);
                CameraSetting setting = ParseCamera(child, workspacePath);
                if (setting != null)
                {
                    // These keys are added after the base constructor has filled the map, and
                    // Dictionary.Add throws on an existing key. No subclass may therefore map an
                    // element to CameraId or CameraMode.
                    setting.Arguments.Add("CameraId", cameraId.ToString());
                    // CameraMode comes from the group element's mode attribute, not from the
                    // camera element, so every camera in one group gets the same value.
                    setting.Arguments.Add("CameraMode", XmlParserHelper.GetAttribute(node, "mode", ""));
                    _cameras.Add(setting);
                }
            }
        }

        /// <summary>
        /// Settable, so a caller can switch cameras without reparsing; it only changes which entry
        /// of Cameras SelectedCamera looks up.
        /// </summary>
        public Setting SelectedCameraSetting { get; set; }

        /// <summary>
        /// Looked up again on each read, so it follows later changes to SelectedCameraSetting and
        /// to the Cameras list.
        /// </summary>
        public CameraSetting SelectedCamera => GetCamera(SelectedCameraSetting);

        /// <summary>
        /// Chooses the subclass from the element name through ParseSetting. An element named
        /// basler, for example, builds a BaslerSetting. Setting.None and any member without an arm
        /// give null.
        /// </summary>
        private static CameraSetting ParseCamera(XmlNode node, string workspacePath)
        {
            // The cast on the first arm gives the switch expression CameraSetting as the common
            // type of all arms.
            var setting = ParseSetting(node.Name) switch
            {
                Setting.ZalneTia => (CameraSetting)new ZalneTiaSetting(node, workspacePath),
                Setting.InnoSpecCamera => new InnoSpecCameraSetting(node, workspacePath),
                Setting.JallaviaTest => new JallaviaTestSetting(node, workspacePath),
                Setting.SpecSensor => new SpecSensorSetting(node, workspacePath),
                Setting.Generic => new IpCameraSetting(node, workspacePath),
                Setting.Basler => new BaslerSetting(node, workspacePath),
                Setting.DetectionTechnology => new DetectionTechnologySetting(node, workspacePath),
                Setting.RgbUsbCamera => new RgbSetting(node, workspacePath),
                Setting.UnispectralCamera => new UnispectralSetting(node, workspacePath),
                Setting.IdsCamera => new IdsCameraSetting(node, workspacePath),
                Setting.InnoSpecPhotonFocusCamera => new InnoSpecPhotonFocusCameraSetting(node, workspacePath),
                Setting.ZennoriaAlliedVisionCamera => new ZennoriaAlliedVisionCameraSetting(node, workspacePath),
                Setting.ZennoriaBaslerCamera => new ZennoriaBaslerCameraSetting(node, workspacePath),
                Setting.CubertCamera => new CubertCameraSetting(node, workspacePath),
                Setting.HaipCamera => new HaipCameraSetting(node, workspacePath),
                Setting.Qtech => new QtechnologyCameraSetting(node, workspacePath),
                Setting.DataServerCamera => new DataServerCameraSetting(node, workspacePath),
                Setting.SonyCamera => new SonySetting(node, workspacePath),
                Setting.CameraIndexSampleMover => new CameraIndexSampleMoverSetting(node, workspacePath),
                Setting.TeledyneCamera => new TeledyneCameraSetting(node, workspacePath),
                Setting.ZalneTiaTelopsCamera => new ZalneTiaTelopsCameraSetting(node, workspacePath),
                Setting.ZalneTiaLineProfiler => new ZalneTiaLineProfilerSetting(node, workspacePath),
                _ => null,
            };
            return setting;
        }

        /// <summary>
        /// Linear search over every enum member, comparing its name with EqualsIgnoreCase. Renaming
        /// a member therefore changes which XML element and which selected value it accepts.
        /// </summary>
        private static Setting ParseSetting(string nodeName)
        {
            foreach (Setting setting in Enum.GetValues(typeof(Setting)))
            {
                if (setting.ToString().EqualsIgnoreCase(nodeName)) {
                    return setting;
                }
            }
            // None is also the not-found result, so an element literally named none maps here as
            // well and builds no camera.
            return Setting.None;
        }

        /// <summary>
        /// Returns the first camera with a matching Name, in document order. A second element of
        /// the same type in one group is never returned. Gives null when nothing matches.
        /// </summary>
        public CameraSetting GetCamera(Setting setting)
        {
            foreach (CameraSetting camera in _cameras)
            {
                if (camera.Name.Equals(setting))
                {
                    return camera;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes a caller makes are seen by GetCamera and
        /// SelectedCamera.
        /// </summary>
        public List<CameraSetting> Cameras => _cameras;

        /// <summary>
        /// Static and shared by all instances; used here only to trace element names while parsing.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Member names serve as XML element names and as values of the selected attribute, matched
    /// without regard to case. None is the result for anything else.
    /// </summary>
    public enum Setting
    {
        None,
        SpecSensor,
        InnoSpecCamera,
        ZalneTia,
        DetectionTechnology,
        JallaviaTest,
        Generic,
        Basler,
        RgbUsbCamera,
        UnispectralCamera,
        InnoSpecPhotonFocusCamera,
        IdsCamera,
        ZennoriaAlliedVisionCamera,
        ZennoriaBaslerCamera,
        CubertCamera,
        HaipCamera,
        Qtech,
        SonyCamera,
        DataServerCamera,
        CameraIndexSampleMover,
        TeledyneCamera,
        ZalneTiaTelopsCamera,
        ZalneTiaLineProfiler
    }

    /// <summary>
    /// The base constructor does all the parsing, and it runs before any subclass constructor body.
    /// Overrides reached during parsing may therefore rely only on field initializers and
    /// constants, as the subclasses here do.
    /// </summary>
    public abstract class CameraSetting
    {
        /// <summary>
        /// Read by Parse while the base constructor runs, so it is assigned before parsing starts.
        /// </summary>
        private readonly string _workspacePath;
        /// <summary>
        /// Set by Parse when a child's name equals the sanitised type. If several children match,
        /// the last one is kept.
        /// </summary>
        private XmlNode _nodeType;

        /// <summary>
        /// Matches every character that is not an ASCII letter, digit, dot, hyphen or underscore.
        /// Removing these turns the type text into an element name: type text Model X/2 becomes
        /// ModelX2.
        /// </summary>
        private static readonly Regex XmlNameRegex = new("[^a-zA-Z0-9.\\-_]");

        /// <summary>
        /// With a type child, the camera element's children are parsed first and then the children
        /// of the element named after the type. Values under the type element thus overwrite values
        /// given directly under the camera element. Without a type child, all children are parsed
        /// in one pass.
        /// </summary>
        protected CameraSetting(XmlNode node, string workspacePath)
        {
            _workspacePath = workspacePath;
            Type = ParseType(node);
            if (Type != null)
            {
                // Added while the map is still empty, so Add cannot collide. The type element
                // itself is later offered to ParseIntoArguments under the name type, like any
                // other uncommon element.
                _arguments.Add("CameraType", Type);
                Parse(node, XmlNameRegex.Replace(Type, ""));
                if (_nodeType != null)
                {
                    // Passing null as the type name means no child is captured as a type element
                    // in this second pass, so only one level of type element is followed.
                    Parse(_nodeType, null);
                }
            }
            else
            {
                Parse(node, null);
            }
        }

        /// <summary>
        /// Raw text of the first type child, before sanitising; null when there is none.
        /// </summary>
        public string Type { get; }

        public abstract string DeviceName { get; }

        /// <summary>
        /// Each of these typed values keeps its default when its element is absent.
        /// </summary>
        public FrameRate FrameRate { get; private set; }

        public IntegrationTime IntegrationTime { get; private set; }

        /// <summary>
        /// Nullable, so null means no fieldOfView element was found.
        /// </summary>
        public FieldOfView? FieldOfView { get; private set; }

        public MaxLag MaxLag { get; private set; }

        public bool DataCallback { get; private set; }

        public bool FlipPixels { get; private set; }

        /// <summary>
        /// The only parsed value with a public setter, so it can be changed after loading.
        /// </summary>
        public int Offset { get; set; }

        public string RgbBands { get; private set; }

        public string WavelengthFile { get; private set; }

        public abstract Setting Name { get; }

        /// <summary>
        /// The same map the parsing fills. CameraSettings adds CameraId and CameraMode to it after
        /// construction.
        /// </summary>
        public virtual Dictionary<string, string> Arguments => _arguments;

        /// <summary>
        /// Searches only direct children, and the first type element wins. The comparison ignores
        /// case under the current culture.
        /// </summary>
        private static string ParseType(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name.Equals("type", StringComparison.CurrentCultureIgnoreCase))
                {
                    return child.InnerText;
                }
            }
            return null;
        }

        /// <summary>
        /// Each recognised common element goes into its typed property and is not passed on; all
        /// other children go to ParseIntoArguments. A repeated element overwrites the earlier
        /// value, which is how the type element's values replace the earlier ones.
        /// </summary>
        internal void Parse(XmlNode node, string cameraTypeNodeName)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                string nodeName = child.Name;
                // Ordinal, case-sensitive comparison: type text Basler matches only a child named
                // exactly Basler, not basler.
                if (nodeName.Equals(cameraTypeNodeName))
                {
                    _nodeType = child;
                    // The type element is skipped here and parsed by the constructor after this
                    // pass, so its values are applied last.
                    continue;
                }

                if (nodeName.Equals("frameRate", StringComparison.CurrentCultureIgnoreCase))
                {
                    // GetNumber is virtual, so a subclass can change how frameRate,
                    // integrationTime and fieldOfView text becomes a number. maxLag and offset
                    // always go through ToNumberInt.
                    FrameRate = new FrameRate(GetNumber(child));
                }
                else if (nodeName.Equals("integrationTime", StringComparison.CurrentCultureIgnoreCase))
                {
                    IntegrationTime = new IntegrationTime(GetNumber(child));
                }
                else if (nodeName.Equals("fieldOfView", StringComparison.CurrentCultureIgnoreCase))
                {
                    FieldOfView = new FieldOfView(GetNumber(child));
                }
                else if (nodeName.Equals("maxLag", StringComparison.CurrentCultureIgnoreCase))
                {
                    MaxLag = new MaxLag(RtDataFormat.ToNumberInt(child.InnerText));
                }
                else if (nodeName.Equals("dataCallback", StringComparison.CurrentCultureIgnoreCase))
                {
                    // bool.Parse accepts only true or false, in any case and with surrounding
                    // white space. Any other text throws, and the exception propagates out of the
                    // whole load.
                    DataCallback = bool.Parse(child.InnerText);
                }
                else if (nodeName.Equals("flipPixels", StringComparison.CurrentCultureIgnoreCase))
                {
                    FlipPixels = bool.Parse(child.InnerText);
                }
                else if (nodeName.Equals("offset", StringComparison.CurrentCultureIgnoreCase))
                {
                    Offset = RtDataFormat.ToNumberInt(child.InnerText);
                }
                else if (nodeName.Equals("rgbBands", StringComparison.CurrentCultureIgnoreCase))
                {
                    RgbBands = child.InnerText;
                }
                else if (nodeName.Equals("wavelengthFile", StringComparison.CurrentCultureIgnoreCase))
                {
                    string filePath = child.InnerText;
                    // An empty element leaves WavelengthFile as it was, including a value set by
                    // an earlier wavelengthFile element.
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        // The path is tried relative to the workspace first and then under its
                        // "Data" folder. If neither file exists, WavelengthFile stays unset. A
                        // rooted path is used as given, because Path.Combine drops the earlier
                        // parts. Without a workspace the working folder stands in for it.
                        var newLocation = System.IO.Path.Combine(_workspacePath ?? "", filePath);
                        if (System.IO.File.Exists(newLocation))
                        {
                            WavelengthFile = newLocation;
                        }
                        else
                        {
                            newLocation = System.IO.Path.Combine(_workspacePath ?? "", "Data", filePath);
                            if (System.IO.File.Exists(newLocation))
                            {
                                WavelengthFile = newLocation;
                            }
                        }
                    }
                }
                else
                {
                    // The subclass receives the element's name, text and attributes. Each subclass
                    // here drops names it does not list.
                    ParseIntoArguments(_arguments, nodeName, child.InnerText, child.Attributes);
                }
            }
        }

        /// <summary>
        /// A field initializer, so the map already exists when the constructor adds CameraType,
        /// even though it is declared after the constructor.
        /// </summary>
        private readonly Dictionary<string, string> _arguments = new Dictionary<string, string>();

        /// <summary>
        /// Called from the base constructor for each uncommon child, before the subclass
        /// constructor body runs.
        /// </summary>
        protected abstract void ParseIntoArguments(Dictionary<string, string> arguments, string name, string value, XmlAttributeCollection attributes);

        /// <summary>
        /// Overridable conversion used for the three float-valued common elements.
        /// </summary>
        protected internal virtual float GetNumber(XmlNode child)
        {
            return RtDataFormat.ToNumberFloat(child.InnerText);
        }
    }

    public class SpecSensorSetting : CameraSetting
    {
        public SpecSensorSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override Setting Name => Setting.SpecSensor;

        public override string DeviceName => "DorvolorCamera";

        /// <summary>
        /// Instance field initializer, so it is set before the base constructor calls
        /// ParseIntoArguments. Keys ignore case.
        /// </summary>
        private readonly Dictionary<string, string> _keyValuePairs = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase)
        {
            { "scpFile", "ScpFilePath" },
            { "shutter", "ShutterEnabled" },
            { "temperature", "Temperature" }
        };

        protected override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value, XmlAttributeCollection attributes)
        {
            // A repeated element overwrites the earlier value: shutter followed by Shutter leaves
            // only the second value under ShutterEnabled.
            if (_keyValuePairs.TryGetValue(name, out var newName))
            {
                argsDictionary[newName] = value;
            }
        }
    }

    public class InnoSpecCameraSetting : CameraSetting
    {
        public InnoSpecCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override Setting Name => Setting.InnoSpecCamera;

        public override string DeviceName => "InnoSpecCamera";

        protected override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value, XmlAttributeCollection attributes)
        {
            // Only missingPixelsFile is kept, stored as MissingPixelsFilePath; every other
            // uncommon element is dropped.
            if (name.Equals("missingPixelsFile", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["MissingPixelsFilePath"] = value;
            }
        }
    }

    public class ZalneTiaSetting : CameraSetting
    {
        public ZalneTiaSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override Setting Name => Setting.ZalneTia;

        public override string DeviceName => "ZalneTiaCamera";

        /// <summary>
        /// Keys compare without regard to case, so setFile and SETFILE both map to SetFilePath.
        /// </summary>
        private readonly Dictionary<string, string> _keyValuePairs = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase)
        {
            {"ReferenceTargetFile", "ReferenceTargetFile"},
            {"setfile", "SetFilePath"},
            {"FramesToAverage", "FramesToAverage"},
            {"bufferSize", "BufferSize"},
            {"bufferPreProSize", "BufferSizePreProcessing"}
        };

        protected override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value, XmlAttributeCollection attributes)
        {
            if (_keyValuePairs.TryGetValue(name, out var newName))
            {
                argsDictionary[newName] = value;
                // Names found in the map return early and never reach the Mode check.
                return;
            }

            // Unlike the map lookup, this comparison is case-sensitive, so only an element named
            // exactly Mode sets LensId. Its text is ignored; only the id attribute is read, and
            // LensId is null when that attribute is missing.
            if (name.Equals("Mode"))
            {
                argsDictionary["LensId"] = attributes?.GetNamedItem("id")?.InnerText;
            }
        }
    }

    public class DetectionTechnologySetting : CameraSetting
    {
        // A field initializer, so the list is ready when the base constructor parses the children.
        private readonly List<string> _acceptedArguments =
        [
            "BaseLineOffset",
            "DynCalEnable",
            "DynCalLines",
            "DynCalThreshold",
            "DynCalNbBlockSaved",
            "GeoCorrEnable",
            "SD",
            "DLE",
            "DHE",
            "CenterPixel",
            "BroadCastPort",
            "BroadCastSendPort",
            "CommandPort",
            "HostIp",
            "SpatialBinning",
            "UseServerCameraForTest",
            "TestDataFolder",
        ];

        public DetectionTechnologySetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "DeeTeeCamera";

        public override Setting Name => Setting.DetectionTechnology;

        protected override void ParseIntoArguments(Dictionary<string, string> arguments, string name, string value, XmlAttributeCollection attributes)
        {
            // Find returns the list's own spelling, so the stored key is the same whatever the XML
            // case: dyncalenable is stored as DynCalEnable. Names not in the list give null and
            // are dropped.
            var acceptedArgument = _acceptedArguments.Find(x => x.EqualsIgnoreCase(name));
            if (acceptedArgument != null)
            {
                arguments[acceptedArgument] = value;
            }
        }
    }

    public class JallaviaTestSetting : CameraSetting
    {
        public JallaviaTestSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override Setting Name => Setting.JallaviaTest;

        public override string DeviceName => "SimulatorCamera";

        /// <summary>
        /// Five names are kept and given new keys, matched without regard to case.
        /// </summary>
        protected override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value, XmlAttributeCollection attributes)
        {
            if (name.Equals("rawFile", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["RawDataFilePath"] = value;
            }
            else if (name.Equals("darkRefFile", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["DarkReferenceFilePath"] = value;
            }
            else if (name.Equals("whiteRefFile", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["WhiteReferenceFilePath"] = value;
            }
            else if (name.Equals("referenceTargetFile", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["ReferenceTargetFile"] = value;
            }
            else if (name.Equals("baseLineOffset", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["BaseLineOffset"] = value;
            }
        }
    }

    /// <summary>
    /// Also the base of BaslerSetting, which reuses this parsing unchanged.
    /// </summary>
    public class IpCameraSetting : CameraSetting
    {
        public IpCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "GenericCamera";

        public override Setting Name => Setting.Generic;

        protected override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value, XmlAttributeCollection attributes)
        {
            if (name.Equals("hostIp", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["HostIp"] = value;
            }
            else if (name.Equals("bufferSize", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["BufferSize"] = value;
            }

            // Checked separately from the two names above. Those never equal a binning key, so
            // each element sets at most one argument.
            if (BinningDictionary.TryGetValue(name, out var newName))
            {
                argsDictionary[newName] = value;
            }
        }
    }

    /// <summary>
    /// Inherits the parsing of IpCameraSetting; only DeviceName and Name differ.
    /// </summary>
    public class BaslerSetting : IpCameraSetting
    {
        public BaslerSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "BaslerCamera";

        public override Setting Name => Setting.Basler;
    }

    public class RgbSetting : CameraSetting
    {
        public RgbSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "RgbUsbCamera";

        public override Setting Name => Setting.RgbUsbCamera;

        /// <summary>
        /// spatialRoi is stored under SpatialROI, a different capitalisation from the SpatialRoi
        /// key InnoSpecPhotonFocusCameraSetting uses.
        /// </summary>
        protected override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value, XmlAttributeCollection attributes)
        {
            if (name.Equals("captureType", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["CaptureType"] = value;
            }

            if (name.Equals("spatialRoi", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary["SpatialROI"] = value;
            }
        }
    }

    /// <summary>
    /// Built on NoCameraSpecificArgumentToParse, so only the common elements are parsed.
    /// </summary>
    public class UnispectralSetting : NoCameraSpecificArgumentToParse
    {
        public UnispectralSetting(XmlNode node, string workspacePath) : base(node, workspacePath, "UnispectralCamera", Setting.UnispectralCamera)
        {
        }
    }

    public class SonySetting : NoCameraSpecificArgumentToParse
    {
        public SonySetting(XmlNode node, string workspacePath) : base(node, workspacePath, "SonyCamera", Setting.SonyCamera)
        {
        }
    }

    public class IdsCameraSetting : CameraSetting
    {
        /// <summary>
        /// Some entries only change capitalisation and others rename, such as gainAnalog to
        /// AnalogGain. The binning keys repeat those in BinningDictionary instead of reusing it.
        /// </summary>
        private readonly Dictionary<string, string> _keyValuePairs = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase)
        {
            { "spatialROIX", "SpatialROIX" },
            { "spatialROIY", "SpatialROIY" },
            { "TriggerSelector", "TriggerSelector" },
            { "TriggerActivation", "TriggerActivation" },
            { "TriggerDelay", "TriggerDelay" },
            { "TriggerSource", "TriggerSource" },
            { "TriggerMode", "TriggerMode" },
            { "gainAnalog", "AnalogGain" },
            { "gainDigitalAll", "DigitalAllGain" },
            { "gainDigitalRed", "DigitalRedGain" },
            { "gainDigitalGreen", "DigitalGreenGain" },
            { "gainDigitalBlue", "DigitalBlueGain" },
            { "binningSpatial", "BinningSpatial" },
            { "binningSpectral", "BinningSpectral" },
            { "captureType", "CaptureType" },
            { "offsetY", "OffsetY" }
        };

        public IdsCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "IDSCamera";

        public override Setting Name => Setting.IdsCamera;

        protected override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value, XmlAttributeCollection attributes)
        {
            // Also used by ZennoriaAlliedVisionCameraSetting, which changes only DeviceName and
            // Name.
            if (_keyValuePairs.TryGetValue(name, out var newName))
            {
                argsDictionary[newName] = value;
            }
        }
    }

    public class InnoSpecPhotonFocusCameraSetting : CameraSetting
    {
        // A field initializer, so the map is ready when the base constructor parses the children.
        // The binning entries come first. Keys in the concatenated list must be unique, because
        // ToDictionary throws on duplicates under the case-insensitive comparer.
        private readonly Dictionary<string, string> _keyValuePairs = BinningDictionary.Concat([
            new KeyValuePair<string, string>("TriggerActivation", "TriggerActivation"),
            new KeyValuePair<string, string>("TriggerDelay", "TriggerDelay"),
            new KeyValuePair<string, string>("TriggerSource", "TriggerSource"),
            new KeyValuePair<string, string>("TriggerMode", "TriggerMode"),
            new KeyValuePair<string, string>("configurationFile", "ConfigFilePath"),
            new KeyValuePair<string, string>("correctionMode", "CorrectionMode"),
            new KeyValuePair<string, string>("spectralRoi", "SpectralRoi"),
            new KeyValuePair<string, string>("spectralRange", "SpectralRange"),
            new KeyValuePair<string, string>("spatialRoi", "SpatialRoi"),
        ]).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.CurrentCultureIgnoreCase);

        public InnoSpecPhotonFocusCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "InnoSpecPhotonFocusCamera";

        public override Setting Name => Setting.InnoSpecPhotonFocusCamera;

        protected override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value, XmlAttributeCollection attributes)
        {
            // Lookups ignore case; names outside the merged map are dropped.
            if (_keyValuePairs.TryGetValue(name, out var newName))
            {
                argsDictionary[newName] = value;
            }
        }
    }

    /// <summary>
    /// Takes the trigger and binning elements as IdsCameraSetting does: the Allied Vision camera's
    /// Initialize requires TriggerSelector, TriggerActivation and TriggerSource.
    /// </summary>
    public class ZennoriaAlliedVisionCameraSetting : IdsCameraSetting
    {
        public ZennoriaAlliedVisionCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "ZennoriaAlliedVisionCamera";

        public override Setting Name => Setting.ZennoriaAlliedVisionCamera;
    }

    public class ZennoriaBaslerCameraSetting : NoCameraSpecificArgumentToParse
    {
        public ZennoriaBaslerCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath, "ZennoriaBaslerCamera", Setting.ZennoriaBaslerCamera)
        {
        }
    }

    public class CubertCameraSetting : NoCameraSpecificArgumentToParse
    {
        public CubertCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath, "CubertCamera", Setting.CubertCamera)
        {
        }
    }

    public class HaipCameraSetting : CameraSetting
    {
        public HaipCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "HaipCamera";

        public override Setting Name => Setting.HaipCamera;

        /// <summary>
        /// Instance field initializer, so it is set before the base constructor calls
        /// ParseIntoArguments.
        /// </summary>
        private readonly Dictionary<string, string> _keyValuePairs = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase)
        {
            {"HostIp", "HostIp"}
        };

        protected override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value, XmlAttributeCollection attributes)
        {
            if (_keyValuePairs.TryGetValue(name, out var newName))
            {
                argsDictionary[newName] = value;
                return;
            }

            // Case-sensitive, so only an element named exactly Mode matches. Its id attribute is
            // stored as ModeId, which is null when the attribute is absent.
            if (name.Equals("Mode"))
            {
                argsDictionary["ModeId"] = attributes?.GetNamedItem("id")?.InnerText;
            }
        }
    }

    public class QtechnologyCameraSetting : CameraSetting
    {
        // A field initializer, so the map is ready when the base constructor parses the children.
        // The enumerable is concatenated with the binning entries and then copied by ToDictionary
        // without a comparer, so the resulting map uses the default string comparer. A key present
        // in both sources makes ToDictionary throw.
        private readonly Dictionary<string, string> _keyValuePairs = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase)
        {
            {"PixelFormat", "PixelFormat"},
            {"hostIp", "Host"},
            {"spectralRoi", "SpectralRoi"},
        }.Concat(BinningDictionary).ToDictionary(kv => kv.Key, kv => kv.Value);

        public QtechnologyCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "QtechnologyCamera";

        public override Setting Name => Setting.Qtech;

        protected override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value, XmlAttributeCollection attributes)
        {
            // The copied map uses the default comparer, so lookups here are case-sensitive: hostIp
            // maps to Host, but HostIp is dropped.
            if (_keyValuePairs.TryGetValue(name, out var newName))
            {
                argsDictionary[newName] = value;
            }
        }
    }

    public class DataServerCameraSetting : CameraSetting
    {
        public DataServerCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "DataServerCamera";

        public override Setting Name => Setting.DataServerCamera;

        /// <summary>
        /// The values are copied as raw text, with no number parsing or range check here.
        /// </summary>
        private readonly Dictionary<string, string> _keyValuePairs = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase)
        {
            {"port", "Port"},
            {"width", "Width"},
            {"height", "Height"},
            {"wavelength", "Wavelength"},
            {"maxSignal", "MaxSignal"},
            {"dataSize", "DataSize"}
        };

        protected override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value, XmlAttributeCollection attributes)
        {
            if (_keyValuePairs.TryGetValue(name, out var newName))
            {
                argsDictionary[newName] = value;
            }
        }
    }

    public class TeledyneCameraSetting : NoCameraSpecificArgumentToParse
    {
        public TeledyneCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath, "TeledyneCamera", Setting.TeledyneCamera)
        {
        }
    }

    /// <summary>
    /// The settingsFile element names the camera configuration file the driver reads.
    /// </summary>
    public class ZalneTiaTelopsCameraSetting : CameraSetting
    {
        public ZalneTiaTelopsCameraSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "ZalneTiaTelopsCamera";

        public override Setting Name => Setting.ZalneTiaTelopsCamera;

        /// <summary>
        /// The argument name the driver reads the file from; a constant, as the base constructor
        /// reads it while parsing.
        /// </summary>
        protected virtual string SettingsFileArgument => "settingsFile";

        protected override void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value, XmlAttributeCollection attributes)
        {
            // The incoming name is matched without regard to case, but the stored key comes from
            // SettingsFileArgument. This class stores settingsFile and ZalneTiaLineProfilerSetting
            // stores SettingsFile.
            if (name.Equals("settingsFile", StringComparison.CurrentCultureIgnoreCase))
            {
                argsDictionary[SettingsFileArgument] = value;
            }
        }
    }

    public class ZalneTiaLineProfilerSetting : ZalneTiaTelopsCameraSetting
    {
        public ZalneTiaLineProfilerSetting(XmlNode node, string workspacePath) : base(node, workspacePath)
        {
        }

        public override string DeviceName => "ZalneTiaLineProfiler";

        public override Setting Name => Setting.ZalneTiaLineProfiler;

        /// <summary>
        /// Returns a constant, so it gives the right value even when read during the base
        /// constructor.
        /// </summary>
        protected override string SettingsFileArgument => "SettingsFile";
    }

    public class CameraIndexSampleMoverSetting : NoCameraSpecificArgumentToParse
    {
        public CameraIndexSampleMoverSetting(XmlNode node, string workspacePath) : base(node, workspacePath, "CameraIndexSampleMover", Setting.CameraIndexSampleMover)
        {
        }
    }

    /// <summary>
    /// Common base for cameras that take only the common elements. Every other child is discarded,
    /// while DeviceName and Name come from the constructor arguments.
    /// </summary>
    public class NoCameraSpecificArgumentToParse : CameraSetting
    {
        /// <summary>
        /// The names are stored after the base constructor has parsed. Parsing reads neither
        /// DeviceName nor Name, so the order does no harm.
        /// </summary>
        public NoCameraSpecificArgumentToParse(XmlNode node, string workspacePath, string deviceName, Setting cameraSetting) : base(node, workspacePath)
        {
            _deviceName = deviceName;
            _cameraSetting = cameraSetting;
        }

        public override string DeviceName => _deviceName;

        public override Setting Name => _cameraSetting;

        /// <summary>
        /// Empty, so every uncommon element is dropped.
        /// </summary>
        protected override void ParseIntoArguments(Dictionary<string, string> arguments, string name, string value, XmlAttributeCollection attributes)
        {
        }

        private string _deviceName;
        private Setting _cameraSetting;
    }

    /// <summary>
    /// Static, so it is initialised before any instance field initializer that reads it.
    /// IpCameraSetting, InnoSpecPhotonFocusCameraSetting and QtechnologyCameraSetting all read it,
    /// so a change here affects all three.
    /// </summary>
    private static readonly Dictionary<string, string> BinningDictionary = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase)
    {
        { "binningSpatial", "BinningSpatial" },
        { "binningSpectral", "BinningSpectral" },
    };
}
