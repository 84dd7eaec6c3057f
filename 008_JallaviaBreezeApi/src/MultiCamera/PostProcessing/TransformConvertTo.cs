/*
 * Runs a measurement's frames through a real-time workflow pipeline and writes the processed
 * frames as a new float32 RAW file named measurement.raw in the output folder, with a matching
 * measurement.hdr beside it. The input header sets up the pipeline (band count, line width, band
 * names, RGB bands). It is then reused as the output header, with its data size and description
 * changed. Frames are read in chunks sized by the predictor, each chunk yields frame stacks, and
 * each stack gives one frame to the writer. The method returns the path of the written RAW file.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;

using static Jallavia.Breeze.Api.Entry.Measurements.ApplyChangesHandler;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class TransformConvertTo
    {
        public static string ConvertTo(
            IBreezeProgress progress, Entry.Workflows.RtWorkflow workflow,
            Measurement measurement, Entry.Workflows.RtWorkflow.ReferenceConvertTo convertTo,
            string outputFolder)
        {
            progress.InfoText = "Converting to " + convertTo + ": " + measurement.Name;
            var measurementMeta = measurement.MetaDataProperties;

            // OPEN: input RAW file and read header
            var inputRawFile = measurement.RawFile;
            // These header bytes are copied into the output unchanged, so the output begins the
            // same way as the input file.
            byte[] originalRawHeader = inputRawFile.ReadRawHeader();
            var inputHeader = inputRawFile.ReadHeader();

            int numberOfFrames = inputHeader.FrameCount.Value;

            var rgbBands = inputHeader.RgbBandsOrDefault();
            var maxSignal = GetOrCalculateMaxSignal(measurement, rgbBands, false);

            // CONFIGURE: pipeline parameters
            using var workflowInfo = new Entry.Workflows.WorkflowInfo(
                new List<Measurement> { measurement },
                rgbBands, maxSignal, true, false, false, false, false)
            { ConvertTo = convertTo, BandNames = inputHeader.BandNames };
            var integrationTimes = new Util.Type.IntegrationTime.IntegrationTimes(measurement.MetaDataProperties.IntegrationTime());

            // RUN: per-frame processing and stream frames to the output RAW file
            using var frameRoute = new RtFramePredictor(
                progress, workflow, workflowInfo, inputHeader.BandCount,
                inputHeader.LineWidth, inputHeader.BandNames, rgbBands, maxSignal,
                integrationTimes, referenceHandler: null, DefaultChunks);
            var reference = new Util.References.RtReference(measurement);
            progress.SetMaximumAndReset(numberOfFrames);

            // CREATE: output file paths and raw file writer
            string outputFilePath = Path.Combine(outputFolder, "measurement.raw");
            using var outputRawFile = new RawFileFrameWriter(
                outputFilePath, inputHeader.BandCount, inputHeader.LineWidth, Hardware.Device.Devices.Cameras.DataSize.FLOAT32);

            // WRITE: measurement raw header
            inputHeader.HeaderOffset = outputRawFile.WriteRawHeader(originalRawHeader);

            // LOOP chunk → apply pipeline per frame → write RtFrame as float32, overwrite the original header
            foreach (var rawFrames in measurement.RawFile.ReadFramesIterator(frameRoute.Chunks))
            {
                // On abort the loop stops early, but the header is still written and the path
                // returned, so the output then holds only the frames processed up to that point.
                if (progress.IsAborted()) break;
                var frameStacks = frameRoute.Apply(rawFrames, reference, progress);

                foreach (var frameStack in frameStacks)
                {
                    outputRawFile.WriteFrame(frameStack.ReferenceOrRawFrame);
                }
            }

            progress.Finished();
            
            progress.SetMaximumAndReset(numberOfFrames);

            // WRITE: measurement header file
            var description = new Util.Type.Description(inputHeader.Description);
            description.Set("Data format", convertTo.ToString());
            // This matches the FLOAT32 writer above, whatever data size the input had.
            inputHeader.DataSize = Hardware.Device.Devices.Cameras.DataSize.FLOAT32;
            inputHeader.Description = description.ToString();
            RawFileHeaderWriter.WriteHeader(inputHeader, Path.Combine(outputFolder, "measurement.hdr"));
            measurement.CleanUp();
            return outputFilePath;
        }
    }
}
