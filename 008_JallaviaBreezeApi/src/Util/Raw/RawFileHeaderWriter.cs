/*
 * Writes an ENVI text header (.hdr) that describes a raw file: dimensions, BIL interleave, data
 * type, byte order, optional RGB bands, band names, reference target and a free-text description.
 * The RawHeader overload unpacks a header object into the parameter overload, which writes the
 * lines in a fixed order through one StreamWriter. ExtraHeaderValues collects more key/value
 * lines, either copied from a parsed source header or appended as raw text, and can replace the
 * file type. It can only be supplied through the parameter overload.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util.Raw
{
    public class RawFileHeaderWriter
    {

        /// <summary>
        /// An explicit headerFile wins over header.File. Only the properties passed here reach the
        /// file; Interleave, ByteOrder, MapInfo and CoordinateSystemString are not passed, because
        /// the target overload always writes BIL and byte order 0.
        /// </summary>
        public static void WriteHeader(RawHeader header, string headerFile = null)
        {
            WriteHeader(
                headerFile: headerFile ?? header.File,
                bandCount: header.BandCount,
                lineWidth: header.LineWidth,
                bandNames: header.BandNames,
                rgbBands: header.RgbBands,
                descriptionText: header.Description,
                dataSize: header.DataSize,
                frameCount: header.FrameCount,
                acquisitionTime: header.AcquisitionTime,
                referenceTarget: header.ReferenceTarget,
                headerOffset: header.HeaderOffset,
                dataIgnoreValue: header.DataIgnoreValue);
        }

        public static void WriteHeader(
                string headerFile,
                BandCount bandCount, LineWidth lineWidth, BandNames bandNames, DataSize dataSize, RgbBands rgbBands,
                FrameCount frameCount, string descriptionText, DateTime? acquisitionTime = null,
                RtReferenceTarget referenceTarget = null, long headerOffset = 0,
                int? dataIgnoreValue = null,
                ExtraHeaderValues extra = null
                )
        {
            // StreamWriter creates or overwrites the file, and the using block closes it even if a
            // write throws.
            using (var sw = new StreamWriter(headerFile))
            {
                sw.WriteLine("ENVI");
                // Braces around the description let it span several lines; FormatNicely moves the
                // text onto its own line after the opening brace.
                sw.WriteLine($"description = {{ {FormatNicely(descriptionText)} }}");
                if (extra != null)
                {
                    // The extra values' Type replaces the default file type; ExtraHeaderValues
                    // defaults it to ENVI.
                    sw.WriteLine($"file type = {extra.Type}");
                }
                else
                {
                    sw.WriteLine("file type = ENVI");
                }
                sw.WriteLine();
                if (acquisitionTime != null)
                {
                    // The "u" format writes the time as given with a trailing Z; it does no
                    // time-zone conversion.
                    sw.WriteLine("acquisition time = " + acquisitionTime?.ToString("u", CultureInfo.InvariantCulture));
                }
                // Always BIL: each frame is written as one line holding all its band rows in turn,
                // which is the band-interleaved-by-line layout.
                sw.WriteLine("interleave = BIL");
                // samples, lines and bands are read back by RawHeader.ReadProperties under these
                // same keys, as line width, frame count and band count.
                sw.WriteLine("samples = " + lineWidth.Value);
                sw.WriteLine("lines   = " + frameCount.Value);
                sw.WriteLine("bands   = " + bandCount.Value);
                if (rgbBands != null)
                    sw.WriteLine(rgbBands.ToEnviHdrString());
                // Written even when it is 0; RawFileWriter sets it to the byte length of the
                // binary header at the start of the .raw file.
                sw.WriteLine("header offset = " + headerOffset);
                sw.WriteLine("data type = " + dataSize.ToHdrDataType()); // e.g. 12 = 16-bit unsigned integer
                if (dataIgnoreValue != null)
                    sw.WriteLine("data ignore value = " + dataIgnoreValue.Value);

                // Always 0; RawHeader.ReadProperties treats only a value of 1 as big-endian.
                sw.WriteLine("byte order = 0");
                sw.WriteLine();
                // Entries made by AppendIfExists already end in a newline; text added with Append
                // is inserted exactly as given.
                if (extra != null && extra.HasText)
                {
                    sw.WriteLine(extra.GetText());
                }

                if (bandNames != null)
                    sw.WriteLine(bandNames.ToEnviHdrString());
                if (referenceTarget != null)
                {
                    sw.WriteLine();
                    sw.WriteLine(referenceTarget.ToEnviHdrString());
                }
                
            }
        }

        /// <summary>
        /// Example: "abc" becomes Environment.NewLine + "abc", and text that already starts with
        /// Environment.NewLine is left alone. Null or empty is returned unchanged and prints as "{
        /// }".
        /// </summary>
        private static string FormatNicely(string description)
        {
            if (string.IsNullOrEmpty(description))
            {
                return description;
            }
            if (description.StartsWith(Environment.NewLine))
            {
                return description;
            }
            return Environment.NewLine + description;
        }

        public class ExtraHeaderValues
        {
            private readonly string type;
            private readonly StringBuilder sb = new StringBuilder();

            public ExtraHeaderValues(string type = "ENVI")
            {
                this.type = type;
            }
            /// <summary>
            /// Delegates with the type "ENVI" and then copies the supported keys from the parser.
            /// </summary>
            public ExtraHeaderValues(RtHdrParser parser)
                : this("ENVI")
            {
                AppendValues(parser);
            }

            /// <summary>
            /// Only these five keys are copied, in this order; keys the parser lacks are skipped.
            /// </summary>
            public void AppendValues(RtHdrParser parser)
            {
                AppendIfExists(parser, "data ignore value", false);
                AppendIfExists(parser, "map info", true);
                AppendIfExists(parser, "coordinate system string", true);
                AppendIfExists(parser, "pixel size", true);
                AppendIfExists(parser, "data gain values", true);
            }

            /// <summary>
            /// With parentheses set, the value is wrapped in braces, e.g. "pixel size = {1, 1}\n";
            /// otherwise the line is "key = value\n". The key is written in the case passed in, and
            /// the value as the parser returns it.
            /// </summary>
            public void AppendIfExists(RtHdrParser parser, string value, bool parentheses)
            {
                if (parser.Contains(value))
                {
                    sb.Append(value);
                    if (parentheses)
                    {
                        sb.Append(" = {");
                        sb.Append(parser.Get(value));
                        sb.Append("}\n");
                    }
                    else
                    {
                        sb.Append(" = ");
                        sb.Append(parser.Get(value));
                        sb.Append("\n");
                    }
                }
            }

            public void Append(string text)
            {
                sb.Append(text);
            }

            public string Type => type;

            public string GetText()
            {
                return sb.ToString();
            }

            public bool HasText => sb.Length > 0;
        }
    }
}
