/*
 * Holds the fields of an ENVI header that describes a raw image and moves them between memory and
 * a .hdr file. Instances come from explicit values, a copy of another header, a frame, a camera or
 * a .hdr path; the path constructor parses the file at once and throws if it is missing or empty.
 * Save hands the object to RawFileHeaderWriter, and FindByRaw finds the .hdr beside a .raw file by
 * name. The free-text description also serves as a small key/value store: DescriptionData,
 * GetScaling and DataFormat parse it again with RtHdrParser on every call.
 */
using System;
using System.IO;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util.Raw
{
    public class RawHeader
    {
        /// <summary>
        /// Leaves DataIgnoreValue, HeaderOffset, Description and ReferenceTarget unset; callers set
        /// them afterwards, as RawFileWriter does with an object initializer.
        /// </summary>
        public RawHeader(string file, FrameCount frameCount, BandCount bandCount, LineWidth lineWidth, DataSize dataSize, RgbBands rgbBands, BandNames bandNames)
        {
            File = file;
            FrameCount = frameCount;
            BandCount = bandCount;
            LineWidth = lineWidth;
            DataSize = dataSize;
            RgbBands = rgbBands;
            BandNames = bandNames;
        }

        /// <summary>
        /// Takes over the seven core fields only, so DataIgnoreValue, Description, HeaderOffset and
        /// ReferenceTarget start at their defaults. A non-null frameCount replaces the copied
        /// count.
        /// </summary>
        public RawHeader(RawHeader header, FrameCount frameCount = null)
        {
            File = header.File;
            FrameCount = header.FrameCount;
            BandCount = header.BandCount;
            LineWidth = header.LineWidth;
            DataSize = header.DataSize;
            RgbBands = header.RgbBands;
            BandNames = header.BandNames;
            if (frameCount != null)
            {
                FrameCount = frameCount;
            }
        }

        /// <summary>
        /// File stays null and FrameCount is taken as given, possibly null. A count must therefore
        /// be set before the header is saved or passed to RawFileWriter.
        /// </summary>
        public RawHeader(RawFrame frame, FrameCount frameCount = null)
        {
            FrameCount = frameCount;
            BandCount = frame.Rows;
            LineWidth = frame.Columns;
            DataSize = frame.DataType;
            RgbBands = frame.RgbBands;
            BandNames = frame.BandNames;
        }

        /// <summary>
        /// The camera's image height gives the band count and its image width the samples per line,
        /// the same orientation as frame rows and columns.
        /// </summary>
        public RawHeader(ICamera camera, FrameCount frameCount = null)
        {
            BandCount = new BandCount(camera.ImageHeight);
            LineWidth = new LineWidth(camera.ImageWidth);
            RgbBands = RgbBands.FromCamera(camera);
            BandNames = BandNames.FromCamera(camera);
            FrameCount = frameCount;
            DataSize = camera.DataSize;
            DataIgnoreValue = camera.DataIgnoreValue;
        }

        /// <summary>
        /// Points a copied header at a new file; unlike the copy constructor, this one keeps
        /// DataIgnoreValue.
        /// </summary>
        public RawHeader(string file, RawHeader rawHeader)
            : this(file, rawHeader.FrameCount, rawHeader.BandCount, rawHeader.LineWidth, rawHeader.DataSize, rawHeader.RgbBands, rawHeader.BandNames)
        {
            DataIgnoreValue = rawHeader.DataIgnoreValue;

        }

        public RawHeader(string hdrFile)
        {
            File = hdrFile;
            ReadProperties();
        }

        public RawHeader()
        {

        }

        public DataSize DataSize { get; set; }
        public LineWidth LineWidth { get; set; }
        public FrameCount FrameCount { get; set; }
        public Interleave Interleave { get; set; }
        public DateTime? AcquisitionTime { get; set; }
        public int? DataIgnoreValue { get; set; }
        public ByteOrder ByteOrder { get; set; }
        public BandCount BandCount { get; set; }
        public BandNames BandNames { get; set; }
        public RgbBands RgbBands { get; set; }

        /// <summary>
        /// When the header has no RGB bands, picks them from the band count and names without
        /// storing the result.
        /// </summary>
        public RgbBands RgbBandsOrDefault()
        {
            return RgbBands ?? RgbBands.FromDefault(BandCount, BandNames);
        }

        public string Description { get; set; }

        /// <summary>
        /// A null description gives a DescriptionData with every field at its default; otherwise
        /// the description text is parsed as header-style key/value lines.
        /// </summary>
        public DescriptionData GetDescriptionData()
        {
            if (Description == null)
            {
                return new DescriptionData();
            }
            return new DescriptionData(new RtHdrParser(Description));
        }

        public class DescriptionData
        {
            public DescriptionData()
            {
            }

            /// <summary>
            /// Runtime, camera, temperature, project and date fields are filled only when the
            /// marker text written by CreateDefaultDescription is found. Integration time, data
            /// format, converted-to and image option are read in every case.
            /// </summary>
            public DescriptionData(RtHdrParser parser)
            {
                if (parser.Contains("jallavia - breeze runtime"))
                {
                    BreezeHeader = true;
                    RuntimeVersion = parser.Get("Runtime version");
                    CameraName = parser.Get("camera name");
                    CameraType = parser.Get("camera type");
                    CameraId = parser.Contains("camera id") ? parser.GetInt("camera id") : default(int?);
                    CameraMode = parser.Get("camera mode");
                    Temperature = parser.Contains("temperature") ? parser.GetFloat("temperature") : default(float?);
                    ProjectId = parser.Get("project id")?.Trim();
                    // Uses the exact format CreateDefaultDescription writes; any other text leaves
                    // Date null instead of throwing.
                    if (DateTime.TryParseExact(parser.Get("date"), "yyyy-MM-dd HH:mm:ss.ffff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime datetime))
                    {
                        Date = datetime;
                    }
                }
                IntegrationTime = parser.Contains("integration time") ? new IntegrationTime(parser.GetFloat("integration time")) : null;
                // None is passed as the fallback value for both data format and converted-to.
                DataFormat = RtWorkflow.ParseConvertTo(parser.Get("data format"), RtWorkflow.ReferenceConvertTo.None);
                ConvertedTo = RtWorkflow.ParseConvertTo(parser.Get("Converted to"), RtWorkflow.ReferenceConvertTo.None);
                ImageOption = IRawFile.ParseImageOption(parser.Get("image option"));
            }

            public bool BreezeHeader { get; set; }

            public string RuntimeVersion { get; }
            public DateTime? Date { get; set; }

            public string CameraName { get; set; }


            public string CameraMode { get; set; }

            public string ProjectId { get; set; }

            public string CameraType { get; set; }
            public int? CameraId { get; set; }
            public IntegrationTime IntegrationTime { get; set; }
            public RtWorkflow.ReferenceConvertTo DataFormat { get; set; }
            public RtWorkflow.ReferenceConvertTo ConvertedTo { get; set; }
            public IRawFile.ImageOption ImageOption { get; set; }

            public float? Temperature { get; set; }
        }

        public long HeaderOffset { get; set; }
        public RtReferenceTarget ReferenceTarget { get; set; }
        public string File { get; set; }

        /// <summary>
        /// Set only by ReadProperties, and only when the file has a "map info" entry; the
        /// coordinate system string is read only together with it.
        /// </summary>
        public string[] MapInfo { get; private set; }
        public string CoordinateSystemString { get; private set; }

        /// <summary>
        /// Looks for a "scaling" entry inside the description text, not among the top-level keys.
        /// Returns null when there is no description or no such entry.
        /// </summary>
        public float? GetScaling()
        {
            string description = Description;
            if (description != null)
            {
                RtHdrParser parser = new RtHdrParser(description);
                if (parser.Contains("scaling"))
                {
                    return parser.GetFloat("scaling");
                }
            }
            return null;
        }

        public void Save(string hdrFile = null)
        {
            RawFileHeaderWriter.WriteHeader(this, hdrFile);
        }

        /// <summary>
        /// Throws via ReadProperties when the .hdr beside the raw file is missing or empty.
        /// </summary>
        public static RawHeader FindByRaw(string rawFile)
        {
            return new RawHeader(FindHeaderFileByRaw(rawFile));
        }

        /// <summary>
        /// Keeps the folder and base name and swaps the extension, e.g. data/scan.raw becomes
        /// data/scan.hdr with the platform's separator.
        /// </summary>
        public static string FindHeaderFileByRaw(string rawPath)
        {
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(rawPath), System.IO.Path.GetFileNameWithoutExtension(rawPath)) + ".hdr";
        }

        private void ReadProperties()
        {
            if (!System.IO.File.Exists(File))
            {
                throw new Exception("Cannot find header file: " + File);
            }
            RtHdrParser parser = new RtHdrParser(File);
            if (parser.Count == 0)
            {
                throw new Exception("Header file is empty: " + File);
            }
            // lines, bands and samples map to frame count, band count and line width, the reverse
            // of what RawFileHeaderWriter writes.
            FrameCount = new FrameCount(parser.GetInt("lines"));
            BandCount = new BandCount(parser.GetInt("bands"));
            LineWidth = new LineWidth(parser.GetInt("samples"));
            Interleave = CameraHelper.ParseInterleave(parser.Get("interleave").ToUpper());
            BandNames = BandNames.FromEvinceLayerNames(parser.GetArray("wavelength"), BandCount.Value);
            // Uses the file's default bands when they parse, otherwise the same fallback as
            // RgbBandsOrDefault, so RgbBands is filled after reading.
            RgbBands = RgbBands.FromEvinceDefaultBands(parser.GetIntArray("default bands")) ?? RgbBands.FromDefault(BandCount, BandNames);
            // Only the sample size in bytes is passed on from the data type code, so DataSize does
            // not keep signedness or integer versus float; an unknown code throws in
            // RtHdrDataType.
            var dataType = new RtHdrDataType(parser.GetInt("data type"));
            DataSize = CameraHelper.FromEvinceDataSize(dataType.SampleSize);
            // Any other value, or a missing entry, leaves ByteOrder at its default.
            if (parser.Contains("byte order") && parser.GetInt("byte order") == 1)
            {
                ByteOrder = ByteOrder.BigEndian;
            }
            Description = parser.Get("description");

            if (parser.Contains("header offset"))                   // Handling the fact that first band of raw file is a custom header
            {
                HeaderOffset = parser.GetLong("header offset");
            }

            if (parser.Contains("map info"))
            {
                MapInfo = parser.GetArray("map info");
                if (parser.Contains("coordinate system string"))
                {
                    CoordinateSystemString = parser.Get("coordinate system string");
                }
            }
            ReferenceTarget = RtReferenceTarget.FromHdr(parser.GetFloatArray("reference target"));

            if (parser.Contains("data ignore value"))
            {
                DataIgnoreValue = parser.GetInt("data ignore value");
            }
        }

        /// <summary>
        /// A data format taken from the binary header wins unless it parses to None. Otherwise the
        /// description's "Converted to" entry is returned, not its "data format" entry.
        /// </summary>
        public RtWorkflow.ReferenceConvertTo DataFormat(ZalneTiaHeader binaryHeader = null)
        {
            if (binaryHeader != null)
            {
                RtWorkflow.ReferenceConvertTo df = RtWorkflow.ParseConvertTo(binaryHeader.DataFormat(), RtWorkflow.ReferenceConvertTo.None);
                if (df != RtWorkflow.ReferenceConvertTo.None)
                {
                    return df;
                }
            }
            return GetDescriptionData().ConvertedTo;
        }

    }
}
