/*
 * Converts a measurement's raw frames in place into dark-corrected, reflectance or
 * pseudo-absorbance float data, using its dark and white reference recordings. TransformImages
 * averages each reference into one line. It gathers those lines and the signal limits into a
 * single TransformContext that every per-frame FrameTransform shares. For each frame it runs
 * TransformColumns threaded across the columns, then writes the shared output frame back to the
 * measurement's raw file. It then updates the header, metadata and description and deletes the
 * reference files it consumed. ApplyReferenceTarget rescales the averaged white reference by
 * per-band target factors before its line is stored.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using Jallavia.Breeze.Api.Util.Measure;
using System;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public partial class TransformMeasurementData
    {
        /// <summary>
        /// Transforms each frame in a measurement according to the configured dark and white references.
        /// Supports transforming to Reflectance or Absorbance via the convertTo parameter.
        /// </summary>
        /// <param name="progress">Progress reporter for the operation.</param>
        /// <param name="measurement">The measurement to transform (modified in place).</param>
        /// <param name="maxSaturated">Maximum saturation value.</param>
        /// <param name="convertTo">Target conversion type: Reflectance or Absorbance.</param>
        /// <returns>True if transformation succeeded, false if no references are present.</returns>
        public static bool TransformImages(
            IBreezeProgress progress,
            Measurement measurement,
            int maxSaturated,
            RtWorkflow.ReferenceConvertTo convertTo)
        {
            // Every FrameTransform created below points at this one context, so all of its values
            // must be set before the frame loop starts.
            var context = new TransformContext();
            context.maxSaturated = maxSaturated;

            // This check runs before anything is read or written, so an unsupported value leaves
            // the measurement untouched.
            if (convertTo != RtWorkflow.ReferenceConvertTo.Reflectance && convertTo != RtWorkflow.ReferenceConvertTo.Absorbance)
            {
                throw new Exception($"Unsupported convertTo value: {convertTo}");
            }

            var referenceTypeEnum = measurement.ReferenceType();

            // Without any dark or white reference the measurement is left unchanged and false is
            // returned, so callers can tell that nothing happened.
            if (!RtFramePredictor.HasAnyReferences(referenceTypeEnum))
            {
                return false;
            }

            context.toAbsorbance = convertTo == RtWorkflow.ReferenceConvertTo.Absorbance;
            // The label follows the white reference: with one it reads reflectance or pseudo
            // absorbance, and with only dark it reads dark corrected raw data whatever convertTo
            // is.
            var rtText = RtFramePredictor.UsingWhite(referenceTypeEnum) ? (context.toAbsorbance ? "pseudo absorbance" : "reflectance") : "dark corrected raw data";
            progress.InfoText = "Transforming to " + rtText + " " + measurement.Name;

            var metaProps = measurement.MetaDataProperties;
            var isMultiCamera = metaProps.IsMultiCamera();
            // Multi-camera data uses per-camera keys and other data uses the plain keys. Each
            // signal limit is cut to 99 percent, so a stored 4095 gives 4054.05, and a missing key
            // gives 0.
            context.camera1MaxValue = metaProps.GetNumberFloat(isMultiCamera ? "Camera1MaxSignal" : "MaxSignal", 0.0f) * 0.99f;
            context.camera1BandCount = metaProps.GetNumberInt(isMultiCamera ? "Camera1Wavelength" : "Wavelength", 0);
            context.camera2MaxValue = metaProps.GetNumberFloat("Camera2MaxSignal", 0.0f) * 0.99f;

            var rawFile = measurement.RawFile;

            // The frames and both headers are read before the writer below opens rawFile.File,
            // which is the same file the transformed frames go to.
            var frames = rawFile.ReadFrames();
            var header = rawFile.ReadRawHeader();
            var rawHeader = rawFile.ReadHeader();
            var oldFrameCount = rawHeader.FrameCount.Value;

            context.darkStartOrigLine = null;
            context.darkEndOrigLine = null;

            if (RtFramePredictor.UsingDark(referenceTypeEnum))
            {
                // Each dark recording is averaged to one frame. When there is no
                // DarkReferenceAfter, the end line falls back to the start line, so both fields
                // then hold the same array.
                var darkStartFrame = measurement.DarkReference?.Average();
                context.darkStartOrigLine = darkStartFrame?.OrigLine;

                var darkReferenceAfter = measurement.DarkReferenceAfter;
                context.darkEndOrigLine = darkReferenceAfter != null
                    ? darkReferenceAfter.Average()?.OrigLine
                    : context.darkStartOrigLine;
            }
            // The dark used with the white reference prefers DarkReferenceWr and falls back to
            // DarkReference. It stays null when dark is not in use.
            FloatFrame? darkWrFrame = RtFramePredictor.UsingDark(referenceTypeEnum)
                ? (measurement.DarkReferenceWr ?? measurement.DarkReference)?.Average()
                : null;
            context.darkWrOrigLine = darkWrFrame?.OrigLine;

            context.whiteOrigLine = null;
            if (RtFramePredictor.UsingWhite(referenceTypeEnum))
            {
                var whiteReference = measurement.WhiteReference;
                var whiteFrame = measurement.WhiteReference.Average();
                // The target rescales the averaged white frame in place, so the OrigLine taken
                // below already holds the adjusted values.
                if (whiteReference.ReferenceTarget != null)
                {
                    ApplyReferenceTarget(darkWrFrame, whiteFrame, whiteReference.ReferenceTarget);
                }
                context.whiteOrigLine = whiteFrame.OrigLine;
            }

            // The output keeps the input's band count, line width and band names, but always holds
            // floats.
            var outFrame = (FloatFrame)RawHelper.CreateFrame(
                DataSize.Float,
                rawHeader.BandCount,
                rawHeader.LineWidth,
                rawHeader.BandNames
            );
            context.outOrigLine = outFrame.OrigLine;

            // The header is switched to float here but only written once all frames are done.
            rawHeader.DataSize = DataSize.Float;

            context.absorbanceConverter = null;
            context.maxLutIndex = 0;
            // The lookup table is built only when absorbance is wanted and a white reference
            // exists. Otherwise absorbanceConverter stays null and maxLutIndex stays 0.
            if (context.toAbsorbance && context.whiteOrigLine != null)
            {
                context.absorbanceConverter = new AbsorbanceRtModule.ReflectanceToAbsorbance();
                // maxLutIndex is the last valid index, so a 1024-entry table gives 1023. Entry 0
                // takes entry 1's value only when it is zero and the table has at least two
                // entries.
                context.maxLutIndex = context.absorbanceConverter.Mlog10Table.Length - 1;

                // mlog10(0) = 0
                if (context.absorbanceConverter.Mlog10Table[0] == 0.0f && context.maxLutIndex > 0)
                    context.absorbanceConverter.Mlog10Table[0] = context.absorbanceConverter.Mlog10Table[1];
            }

            // The writer goes to the measurement's own raw file, using the output frame's rows,
            // columns and float type, and receives the original raw header first.
            using var dataFrameWriter = new RawFileFrameWriter(
                rawFile.File,
                outFrame.Rows,
                outFrame.Columns,
                outFrame.DataType);

            dataFrameWriter.WriteRawHeader(header);

            progress.SetMaximumAndReset(oldFrameCount);

            for (int frameNo = 0; frameNo < oldFrameCount; frameNo++)
            {
                var frameTransform = new FrameTransform();
                frameTransform.context = context;
                frameTransform.frame = frames[frameNo];
                frameTransform.columns = frameTransform.frame.Columns.Value;
                frameTransform.rows = frameTransform.frame.Rows.Value;
                // t runs from 0 at the first frame to 1 at the last. With 5 frames, frame 2 gets
                // 2/4 = 0.5, and a single frame gets 0 instead of a division by zero.
                frameTransform.t = oldFrameCount > 1 ? (float)frameNo / (float)(oldFrameCount - 1) : 0f;

                // Work is split over the frame's columns, and the same outFrame object is then
                // written for every frame.
                new RtThreader(frameTransform.TransformColumns).Execute(frameTransform.columns);

                dataFrameWriter.WriteFrame(outFrame);
                progress.IncStep(1);
            }

            RawFileHeaderWriter.WriteHeader(rawHeader);

            // White-referenced output records its target type and a fixed MaxSignal of 5 for
            // absorbance or 10 for reflectance. Dark-only output is just flagged DarkCorrected.
            if (context.whiteOrigLine != null)
            {
                if (context.toAbsorbance)
                {
                    measurement.MetaDataProperties.Add(@"TransformToAbsorbance", "True");
                    measurement.MetaDataProperties.Add("MaxSignal", "5");
                }
                else
                {
                    measurement.MetaDataProperties.Add(@"TransformToReflectance", "True");
                    measurement.MetaDataProperties.Add("MaxSignal", "10");
                }
            }
            else if (context.darkStartOrigLine != null)
            {
                measurement.MetaDataProperties.Add("DarkCorrected", "True");
            }
            measurement.Descriptors.Clear();
            measurement.Save();

            var descriptor = new Util.Type.Description(rawHeader.Description!);
            // The data format is set to the convertTo name even when only dark correction was
            // applied.
            descriptor.Set(@"data format", convertTo.ToString());
            rawHeader.Description = descriptor.ToString();

            rawHeader.Save();

            // Reference recordings are deleted only after the data and headers are saved. The dark
            // ones are deleted only when a start dark line was used, which requires DarkReference.
            if (context.darkStartOrigLine != null)
            {
                IRawFile.Delete(measurement.DarkReference!);

                if (measurement.DarkReferenceAfter != null)
                {
                    IRawFile.Delete(measurement.DarkReferenceAfter);
                }

                if (measurement.DarkReferenceWr != null)
                {
                    IRawFile.Delete(measurement.DarkReferenceWr);
                }
            }

            if (context.whiteOrigLine != null)
            {
                IRawFile.Delete(measurement.WhiteReference);
            }

            (frames as IDisposable)?.Dispose();

            measurement.CleanUp();

            return true;
        }

        /// <summary>
        /// Applies reference target scaling to raw data:
        /// - With dark: (raw - dark) / targetReflectance + dark
        /// - Without dark: raw / targetReflectance
        /// </summary>
        private static void ApplyReferenceTarget(
            FloatFrame? darkFrame,
            FloatFrame whiteFrame,
            RtReferenceTarget? target)
        {
            // Returns with no change when there is no target or it has no values. targetValues
            // holds one factor per band and is indexed by the row.
            var targetValues = target?.Values;
            if (targetValues == null)
                return;

            var width = whiteFrame.Columns.Value;
            var height = whiteFrame.Rows.Value;

            for (int col = 0; col < width; col++)
            {
                for (int row = 0; row < height; row++)
                {
                    // With a target of 0.5, raw 1000 and dark 100 give (1000 - 100) / 0.5 + 100 =
                    // 1900, so the dark offset is kept while only the signal is scaled. Without
                    // dark, 1000 / 0.5 = 2000.
                    if (darkFrame != null)
                    {
                        // With dark: (raw - dark) / target + dark
                        var darkValue = darkFrame[(WavelengthIndex)row, (PixelIndex)col];
                        whiteFrame[(WavelengthIndex)row, (PixelIndex)col] =
                            (whiteFrame[(WavelengthIndex)row, (PixelIndex)col] - darkValue) / targetValues[row] + darkValue;
                    }
                    else
                    {
                        // Without dark: raw / target
                        whiteFrame[(WavelengthIndex)row, (PixelIndex)col] /= targetValues[row];
                    }
                }
            }
        }

        /// <summary>
        /// Holds values fixed once per measurement and read by every FrameTransform. A null
        /// reference line marks a reference that is not in use.
        /// </summary>
        private sealed class TransformContext
        {
            public AbsorbanceRtModule.ReflectanceToAbsorbance? absorbanceConverter;
            public int camera1BandCount;
            public float camera1MaxValue;
            public float camera2MaxValue;
            public float[]? darkStartOrigLine;
            public float[]? darkEndOrigLine;
            public float[]? whiteOrigLine;
            public float[]? darkWrOrigLine;
            public bool toAbsorbance;
            public float[] outOrigLine = null!;
            public int maxLutIndex;
            public int maxSaturated;
        }

        private sealed partial class FrameTransform
        {
            /// <summary>
            /// Holds per-frame state: the source frame, its size, its position t and the shared
            /// context.
            /// </summary>
            public RawFrame frame = null!;
            public float t;
            public int columns;
            public int rows;
            public TransformContext context = null!;
        }
    }
}
