/*
 * Writes a complete raw image: a .raw data file, holding an optional binary header followed by one
 * line per frame, and a matching .hdr text header in the same folder. The public overloads differ
 * only in where the dimensions come from, either the first frame of a list or a RawHeader. Both
 * meet in the private overload, which builds a RawHeader whose line width reflects any crop, and
 * then in the last public overload, which does the writing. CreateDefaultDescription builds the
 * key/value description text that RawHeader.DescriptionData parses back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Raw
{
    public static class RawFileWriter
    {
        public static IRawFile WriteFramesAndHeader(string folder, string name, List<RawFrame> frames,
            BandNames bandNames, RgbBands rgbBands, string description = null, SKRect? boundingBox = null, RtReferenceTarget referenceTarget = null, long headerOffset = 0, ZalneTiaHeader binaryHeader = null, int? dataIgnoreValue = null)
        {

            // The first frame sets the dimensions, so an empty list is refused before it is read.
            if (frames.Count == 0)
            {
                throw new InvalidOperationException("Cannot write empty raw file");
            }
            // Frame rows are bands and columns are samples, matching how RawHeader(RawFrame) maps
            // them. Later frames must have the same shape, because the writer's line buffer is
            // sized from these values.
            LineWidth lineWidth = frames[0].Columns;
            BandCount bandCount = frames[0].Rows;
            DataSize dataType = frames[0].DataType;
            FrameCount frameCount = new FrameCount(frames.Count);

            return WriteFramesAndHeader(folder, name, lineWidth, bandCount, frameCount, dataType, frames, bandNames, rgbBands, description, boundingBox, referenceTarget, headerOffset, binaryHeader, dataIgnoreValue);
        }

        public static IRawFile WriteFramesAndHeader(string folder, string name, RawHeader header, IEnumerable<RawFrame> frames,
            BandNames bandNames, RgbBands rgbBands, string description, SKRect? boundingBox = null, RtReferenceTarget referenceTarget = null, long headerOffset = 0, ZalneTiaHeader binaryHeader = null, int? dataIgnoreValue = null)
        {

            return WriteFramesAndHeader(folder, name, header.LineWidth, header.BandCount, header.FrameCount, header.DataSize, frames, bandNames, rgbBands, description, boundingBox, referenceTarget, headerOffset, binaryHeader, dataIgnoreValue);
        }

        private static IRawFile WriteFramesAndHeader(string folder, string name, LineWidth lineWidth, BandCount bandCount, FrameCount frameCount,
            DataSize dataType, IEnumerable<RawFrame> frames,
            BandNames bandNames, RgbBands rgbBands, string description, SKRect? boundingBox = null, RtReferenceTarget referenceTarget = null, long headerOffset = 0, ZalneTiaHeader binaryHeader = null, int? dataIgnoreValue = null)
        {
            // Checked again because the RawHeader-based public overload reaches this point without
            // the list check.
            if (frameCount.Value == 0)
            {
                throw new InvalidOperationException("Cannot write empty raw file");
            }
            string hdrFile = Path.Combine(folder, name + ".hdr");
            
            // With a crop, the header's samples must equal the box width, so the .hdr matches the
            // shorter lines the frame writer produces. E.g. a Width of 100.5 truncates to 100, the
            // same truncation the writer applies to its buffer.
            if (boundingBox != null)
            {
                lineWidth = new LineWidth((int)boundingBox.Value.Width);
            }
            RawHeader header = new RawHeader(hdrFile, frameCount, bandCount, lineWidth, dataType, rgbBands , bandNames)
            {
                ReferenceTarget = referenceTarget,
                Description = description,
                HeaderOffset = headerOffset,
                DataIgnoreValue = dataIgnoreValue
            };
            return WriteFramesAndHeader(folder, name, frames, header, boundingBox, binaryHeader);
        }

        public static IRawFile WriteFramesAndHeader(string folder, string name, IEnumerable<RawFrame> frames, RawHeader header, SKRect? boundingBox = null, ZalneTiaHeader binaryHeader = null
                )
        {
            // The header's frame count becomes the "lines" value in the .hdr; it is not recomputed
            // from the frames actually written.
            if (header.FrameCount.Value == 0)
            {
                throw new InvalidOperationException("Cannot write empty raw file");
            }
            string rawFile = Path.Combine(folder, name + ".raw");
            // When a box is given, the writer sizes its buffer from the box width rather than
            // header.LineWidth, so it agrees with a header already adjusted for the crop.
            using (RawFileFrameWriter writer = new RawFileFrameWriter(rawFile, header.BandCount, header.LineWidth, header.DataSize, boundingBox))
            {
                // The binary header goes first: its length becomes HeaderOffset, which must be
                // known before the .hdr is saved, and frames are then appended after it. A null
                // binary header gives offset 0.
                header.HeaderOffset = writer.WriteRawHeader(binaryHeader);
                writer.WriteFrames(frames);
                // Saved inside the using block, so the .hdr is written before the .raw stream is
                // flushed and closed.
                header.Save(Path.Combine(folder,name + ".hdr"));
                return new RawFile(rawFile);
            }
        }

        /// <summary>
        /// Reads the .hdr at file, appends its existing description to a freshly built default one
        /// through Description.Append, and saves the result to the same file, since Save with no
        /// argument uses header.File.
        /// </summary>
        public static void UpdateDefaultDescription(string file, ICamera camera, string projectId, StringBuilder extra = null, float? integrationTime = null)
        {
            RawHeader raw = new RawHeader(file);
            Description description = new Description(CreateDefaultDescription(camera, projectId, extra, integrationTime));
            if (!string.IsNullOrEmpty(raw.Description))
            {
                description.Append(new Description(raw.Description));
            }
            raw.Description = description.ToString();
            raw.Save();
        }

        public static string CreateDefaultDescription(ICamera camera, string projectId = null, StringBuilder extra = null, float? integrationTime = null, string dataFormat = "raw", DateTime? date = null)
        {
            StringBuilder sb = new StringBuilder();
            // Uses the same format that DescriptionData parses with TryParseExact; the date
            // parameter lets callers fix the time instead of taking the local clock.
            string currentTime = (date ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss.ffff");

            // DescriptionData tests for this text, in lower case, before it reads the runtime,
            // camera, temperature, project and date fields. Every line is indented by two spaces
            // and ends with '\n'.
            sb.Append("  Jallavia - Breeze Runtime\n");
            sb.Append("  Runtime version = ").Append(BreezeRuntimeUtil.GetVersionStr()).Append('\n');
            sb.Append("  Date = ").Append(currentTime).Append('\n');

            if (camera != null)
            {
                sb.Append("  Camera name = ").Append(camera.GetName).Append('\n');
                sb.Append("  Camera type = ").Append(camera.GetCameraType).Append('\n');
                sb.Append("  Camera id = ").Append(camera.CameraId).Append('\n');
                if (camera is IModes iModes)
                {
                    string mode = iModes.GetMode();
                    if (StringHelper.HasValue(mode))
                    {
                        sb.Append("  Camera mode = ").Append(mode).Append('\n');
                    }
                }
                if (!string.IsNullOrEmpty(camera.SerialNo))
                {
                    sb.Append("  Camera serial number = ").Append(camera.SerialNo).Append('\n');
                }
                // An explicit integrationTime overrides the camera's own value, and the result is
                // formatted through RtDataFormat.ToString.
                sb.Append("  Integration time = ").Append(RtDataFormat.ToString((double?)(integrationTime ?? camera.IntegrationTime), 6)).Append('\n');
                // Invariant culture keeps the decimal separator independent of the machine's
                // locale.
                sb.Append("  Temperature = ").Append(camera.Temperature.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            }
            else if (integrationTime != null)
            {
                // Without a camera, the integration time line is written only when a value is
                // passed in.
                sb.Append("  Integration time = ").Append(RtDataFormat.ToString((double?)(integrationTime ?? null), 6)).Append('\n');
            }
            if (StringHelper.HasValue(projectId))
            {
                sb.Append("  Project id = ").Append(projectId).Append('\n');
            }
            sb.Append("  Data format = ").Append(dataFormat).Append('\n');
            // This is null when there is no camera, so the image option line is then skipped.
            string imageOption = camera?.ImageOption;
            if (StringHelper.HasValue(imageOption))
            {
                sb.Append("  Image option = ").Append(imageOption).Append('\n');
            }
            if (StringHelper.HasValue(extra))
            {
                sb.Append(extra);
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
