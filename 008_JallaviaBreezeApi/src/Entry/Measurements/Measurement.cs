/*
 * Represents one measurement stored in a folder as BaseName.xml plus a raw data file BaseName.Ext,
 * with optional white and dark reference files beside it and prediction output in OutputFolder.
 * Constructors either create a new measurement or parse the XML file, filling entry data,
 * metadata, comments, settings, descriptors, depth registration and the sample tree, and Save
 * writes all of these back into a new document. The raw file and the reference files are opened on
 * first access and cached, and CleanUp drops several of these caches so later access opens them
 * from disk again.
 */
using System.IO;
using System.Xml;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.Settings;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Raw;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using DarkReference = Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference;
using WhiteReference = Jallavia.Breeze.Api.Util.Measure.SpectralReference.WhiteReference;
using Sample = Jallavia.Breeze.Api.Entry.Samples.Sample;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Measurements
{
    public class Measurement : global::Entry.Workflows.DataEntry
    {
        public CommentList Comments { get; set; } = new CommentList();

        public MetaDataProperties MetaDataProperties { get; } = new MetaDataProperties();

        public readonly SettingsXmlProperties Properties = new SettingsXmlProperties("settings");

        public string BaseName { get; set; } = "measurement";

        public string Ext { get; set; } = "raw";

        public Measurement(RtWorkflow workflow)
        {
            Workflow = workflow;
            ReplaceRootSample(new Sample());
        }


        public Measurement(RtWorkflow workflow, string folder) : this(workflow)
        {
            // Results go to the data folder unless the external constructor overrides
            // OutputFolder.
            OutputFolder = Folder = folder;
            // The entry name is the last part of the folder path, e.g. a folder ending in "run7"
            // gives the name "run7".
            EntryData = new EntryData(new DirectoryInfo(Folder).Name, workflow);
        }

        public Measurement(RtWorkflow workflow, string folder, string baseName, string ext, string outputFolder, bool external) : this(workflow)
        {
            OutputFolder = Folder = folder;
            BaseName = baseName;
            Ext = ext;
            EntryData = new EntryData(baseName, workflow);
            External = external;
            // A null outputFolder keeps output beside the data in Folder.
            if (outputFolder != null)
            {
                OutputFolder = outputFolder;
            }
        }

        public Measurement(string folder, RtWorkflow workflow, string baseName = "measurement", string ext = "raw") : this(workflow)
        {
            // Folder and BaseName must be set before XmlFile is read, since that path is built
            // from them.
            OutputFolder = Folder = folder;
            BaseName = baseName;
            Ext = ext;

            var rootNode = XmlParserHelper.ParseXmlRoot(XmlParserHelper.ParseXmlNodeListFromFile(XmlFile), "measurement", "sample");
            // The name comes from the folder, not from the name attribute in the file, while the
            // id and creation details come from the root attributes.
            EntryData = new EntryData(rootNode, new DirectoryInfo(Folder).Name);
            var settingsFound = false;

            foreach (XmlNode node in rootNode.ChildNodes)
            {
                var name = node.LocalName;
                if (name.Equals("metadata"))
                {
                    MetaDataProperties.Parse(node);
                }
                else if (name.Equals("samples"))
                {
                    var sampleNodes = XmlParserHelper.GetNodeList(node, "sample");
                    // With several sample nodes each new Sample receives the previous RootSample
                    // and the last one created becomes RootSample; with none, the empty sample
                    // from the chained constructor stays.
                    if (sampleNodes.Count > 1)
                    {
                        foreach (var sampleNode in sampleNodes)
                        {
                            RootSample = new Sample(this, sampleNode, RootSample);
                        }
                    }
                    else if (sampleNodes.Count == 1)
                    {
                        // A single sample goes through ReplaceRootSample, which sets its
                        // Measurement to this one.
                        ReplaceRootSample(new Sample(this, sampleNodes[0]));
                    }
                }
                else if (name.Equals("comments"))
                {
                    Comments.ParseComments(node);
                }
                else if (name.Equals("settings"))
                {
                    Properties.SetRootProperty(node);
                    settingsFound = true;
                }
                else if (name.Equals("descriptors"))
                {
                    // _descriptorHolder is declared below the constructors, but field initializers
                    // run before any constructor body, so it already exists here.
                    _descriptorHolder.ParseResults(node);
                }
                else if (name.Equals("depth"))
                {
                    CoreReg = new CoreReg(node);
                }
            }

            // The flag tells it whether a settings element was present in the file.
            Properties.EnsureThatSettingsExists(rootNode, settingsFound);
        }

        private readonly DescriptorHolder _descriptorHolder = new DescriptorHolder();

        public override string Uid => EntryData.Uid;

        public DescriptorHolder Descriptors => _descriptorHolder;
        public bool External { get; }
        /// <summary>
        /// Get-only, so it can be assigned only in constructors; Uid and Name both read from it.
        /// </summary>
        public EntryData EntryData { get; }


        public void Save()
        {
            // A fresh document is built on each save instead of editing the loaded one, so any
            // element not written below is not in the saved file.
            var xml = new XmlDocument();
            var rootNode = XmlParserHelper.AddRoot("measurement", xml);

            // Stamps a new modifieddate on each save; the "Measurement" argument becomes the xsi
            // value Jallavia.XML.MeasurementXml.
            EntryData.WriteXmlAttributes(rootNode, "Measurement");
            MetaDataProperties.WriteMetadataToXml(rootNode);

            Comments.AddComments(rootNode);
            Properties.AddProperties(xml, rootNode);

            // Only measurements with a depth registration get a depth element, which the loading
            // constructor turns back into CoreReg.
            CoreReg?.WriteXml(rootNode);

            var variables = XmlParserHelper.AddElement(rootNode, "variables");
            // Needs a non-null Workflow, since the variable categories come from its analyse list.
            Workflow.AnalyseList.SaveCategories(variables);

            _descriptorHolder.WriteResults(XmlParserHelper.AddElement(rootNode, "descriptors"));

            var samples = XmlParserHelper.AddElement(rootNode, "samples");
            RootSample?.WriteXml(samples, Workflow);

            // Creates the folder if needed, so a new measurement can be saved before its folder
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(XmlFile));
            XmlParserHelper.Save(XmlFile, xml);
        }

        public void SetApplyChangedNeeded(bool changed)
        {
            // Stored in the settings properties, so it reaches the file only on the next Save.
            Properties.SetPropertyBool("changed", changed);
        }

        public void PerformMeasurementDescriptors(RtFramesAndRefs frameAndRefs)
        {
            var wRef = frameAndRefs.WhiteReference;
            // Without a white reference or its quality data the descriptors are left as they were.
            if (wRef?.Quality != null)
            {
                var top95 = wRef.Quality.MaxValues;
                // Descriptors "4" and "5" both receive the same maximum value.
                _descriptorHolder["4"] = top95.Max;
                _descriptorHolder["5"] = top95.Max;

                var stdErrLines = wRef.Quality.StdErrLinesMaxPercent;
                _descriptorHolder["6"] = stdErrLines;
            }
        }

        public void ReplaceRootSample(Sample rootSample)
        {
            RootSample = rootSample;
            RootSample.Measurement = this;
        }

        public override string Name => EntryData.Name;

        public override string ToString()
        {
            return Name;
        }

        public string XmlFile => Path.Combine(Folder, BaseName + ".xml");

        public string Folder { get; set; }

        public string OutputFolder { get; set; }

        public Group Group => Workflow.GetGroup(this);

        private RawFile _rawFile;

        public RawFile RawFile
        {
            get
            {
                // A cached file is returned without checking that it still exists on disk.
                if (_rawFile != null)
                {
                    return _rawFile;
                }

                // Any failure while opening leaves the cache null and returns null, so the next
                // access tries again.
                try
                {
                    _rawFile = new RawFile(Path.Combine(Folder, BaseName + "." + Ext));
                }
                catch
                {
                    // ignored
                }

                return _rawFile;
            }
            set => _rawFile = value;
        }

        /// <summary>
        /// Null whenever the raw file could not be opened.
        /// </summary>
        public ZalneTiaHeader ZalneTiaHeader => RawFile?.ZalneTiaHeader;

        private WhiteReference _whiteReference;

        public WhiteReference WhiteReference
        {
            get
            {
                // A missing file is not cached, so each access checks the disk again until the
                // reference file appears; unlike RawFile, errors while opening are not caught
                // here.
                if (_whiteReference == null)
                {
                    // Example: BaseName "measurement" and Ext "raw" give whiteref_measurement.raw.
                    var file = Path.Combine(Folder, "whiteref_" + BaseName + "." + Ext);
                    if (File.Exists(file))
                    {
                        _whiteReference = new WhiteReference(new RawFile(file));
                    }
                }
                return _whiteReference;
            }
            set => _whiteReference = value;
        }

        /// <summary>
        /// Set only by constructors or object initializers; null when the loaded file had no depth
        /// element, and Save then writes none.
        /// </summary>
        public CoreReg CoreReg { get; init; }

        private DarkReference _darkReference;

        public DarkReference DarkReference
        {
            get
            {
                if (_darkReference == null)
                {
                    var file = Path.Combine(Folder, "darkref_" + BaseName + "." + Ext);
                    if (File.Exists(file))
                    {
                        _darkReference = new DarkReference(new RawFile(file), this);
                    }
                }
                return _darkReference;
            }
            set => _darkReference = value;
        }

        private DarkReferenceAfter _darkReferenceAfter;

        public DarkReferenceAfter DarkReferenceAfter
        {
            get
            {
                if (_darkReferenceAfter == null)
                {
                    // Same naming as DarkReference with an "_after" suffix, e.g.
                    // darkref_measurement_after.raw for the default names.
                    var file = Path.Combine(Folder, "darkref_" + BaseName + "_after." + Ext);
                    if (File.Exists(file))
                    {
                        _darkReferenceAfter = new DarkReferenceAfter(new RawFile(file), this);
                    }
                }
                return _darkReferenceAfter;
            }
            set => _darkReferenceAfter = value;
        }

        private DarkReferenceWr _darkReferenceWr;

        public DarkReferenceWr DarkReferenceWr
        {
            get
            {
                if (_darkReferenceWr == null)
                {
                    // Uses the "_wr" suffix, e.g. darkref_measurement_wr.raw for the default
                    // names.
                    var file = Path.Combine(Folder, "darkref_" + BaseName + "_wr." + Ext);
                    if (File.Exists(file))
                    {
                        _darkReferenceWr = new DarkReferenceWr(new RawFile(file), this);
                    }
                }
                return _darkReferenceWr;
            }
            set => _darkReferenceWr = value;
        }

        /// <summary>
        /// A new object on each access; it lives in OutputFolder and always uses the .raw extension
        /// whatever Ext is.
        /// </summary>
        public PredictionRawFile PredictionRawFile => new PredictionRawFile(Path.Combine(OutputFolder, BaseName + "_prediction.raw"));

        public Sample RootSample { get; set; }

        public RtFramePredictor.ReferenceTypeEnum ReferenceType()
        {
            // Reading these properties loads the white and dark reference files if present; the
            // after and wr dark references play no part in the result.
            var hasWhite = WhiteReference != null;
            var hasDark = DarkReference != null;

            if (hasWhite && hasDark)
            {
                return RtFramePredictor.ReferenceTypeEnum.Both;
            }
            if (hasWhite)
            {
                return RtFramePredictor.ReferenceTypeEnum.OnlyWhite;
            }
            if (hasDark)
            {
                return RtFramePredictor.ReferenceTypeEnum.OnlyDark;
            }
            return RtFramePredictor.ReferenceTypeEnum.None;
        }

        public bool HasBothReferences => RtFramePredictor.HasBothReferences(ReferenceType());

        public bool HasAnyReferences => RtFramePredictor.HasAnyReferences(ReferenceType());

        public bool HasData()
        {
            // Also checks the file on disk, since a cached RawFile may point to a file that has
            // since been removed.
            return RawFile != null && File.Exists(RawFile.File);
        }

        public RtWorkflow Workflow { get; set; }

        /// <summary>
        /// The workspace is taken as four folder levels above Folder; with a shallower path a
        /// Parent becomes null and a null path is passed on.
        /// </summary>
        public WorkspacePath WorkspacePath => new WorkspacePath(new DirectoryInfo(Folder).Parent?.Parent?.Parent?.Parent?.FullName);


        public string ThumbnailFile()
        {
            // Prefers JPEG, then PNG, then the fixed name measurement_raw.png; when none exists
            // the PNG path is returned so callers still get a path to write to.
            var jpg = ThumbnailJpgFile;
            if (File.Exists(jpg))
            {
                return jpg;
            }

            var png = ThumbnailPngFile;
            if (File.Exists(png))
            {
                return png;
            }

            var old = Path.Combine(Folder, "measurement_raw.png");
            if (File.Exists(old))
            {
                return old;
            }

            return png;
        }

        public string ThumbnailJpgFile => Path.Combine(Folder, BaseName + ".jpg");

        public string ThumbnailPngFile => Path.Combine(Folder, BaseName + ".png");

        /// <summary>
        /// Goes through RawFile, so the raw file is loaded first when it has not been read yet.
        /// </summary>
        public BadPixels GetBadPixels()
        {
            return RawFile.GetBadPixels();
        }

        public void DeleteResultFiles()
        {
            // Removes the prediction data and its header; missing files and delete errors are both
            // ignored.
            TryDeleteFile(PredictionRawFile.File);
            TryDeleteFile(PredictionRawFile.HeaderFile);
        }

        private static void TryDeleteFile(string file)
        {
            if (File.Exists(file))
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    // ignored
                }
            }
        }

        public void CleanUp()
        {
            // Only the raw file, the white and dark references and the root sample are released
            // here; DarkReferenceAfter and DarkReferenceWr keep their cached objects. Afterwards
            // RootSample stays null until a new one is set, while the file-backed properties
            // reopen their files on next access.
            _rawFile?.CleanUp();
            _rawFile = null;

            _whiteReference?.CleanUp();
            _whiteReference = null;

            _darkReference?.CleanUp();
            _darkReference = null;

            RootSample?.CleanUp(false);
            RootSample = null;
        }
    }
}
