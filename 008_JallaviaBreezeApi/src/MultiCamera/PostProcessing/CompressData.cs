/*
 * Replaces a measurement's white and dark reference recordings with single averaged float frames
 * and renders a thumbnail for each. CompressReferences builds one output header from the
 * measurement's own raw header. For every reference that exists, it averages the reference, passes
 * it to GenerateThumbnail and writes the averaged frame to the measurement folder.
 * GenerateThumbnail streams the reference's RGB bands through a ReferenceImageWriter while
 * reporting progress. CleanUp on the measurement runs last, after the writes.
 */
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using Jallavia.Breeze.Api.Entry.Measurements;
using static Jallavia.Breeze.Api.Entry.Workflows.RtWorkflow;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Raw.ImageWriter;
using Jallavia.Breeze.Api.Util.Type;
using System.Collections.Generic;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public static class CompressData
    {
        /// <summary>
        /// Compress white and dark references by averaging them into a single frame.
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="measurement"></param>
        /// <param name="arguments"></param>
        public static void CompressReferences(IBreezeProgress progress, Measurement measurement,CommandArgs arguments)
        {
            SpectralReference.WhiteReference whiteReference = measurement.WhiteReference;
            SpectralReference.DarkReference darkReference = measurement.DarkReference;

            // A null reference and one whose Exists is false are treated alike; only when neither
            // is usable does the method return, and CleanUp is then skipped too.
            if (whiteReference?.Exists() != true && darkReference?.Exists() != true)
            {
                return;
            }
            
            RawHeader rawHeader = measurement.RawFile.ReadHeader();
            // Thumbnail scaling uses the MaxSignal metadata value, falling back to 65535 when it
            // is absent.
            MaxValueForVisualization maxValue = new MaxValueForVisualization((float)measurement.MetaDataProperties.GetNumberNullIfMissing("MaxSignal").GetValueOrDefault(65535d), 0);
            // Both writes share this header, so it is switched to float data and a single frame to
            // describe one averaged frame rather than the raw sequence.
            rawHeader.DataSize = Jallavia.Hardware.Device.Devices.Cameras.DataSize.Float;
            rawHeader.FrameCount = new FrameCount(1);

            if (whiteReference?.Exists() == true)
            {
                AverageFrame averageFrameWhite = whiteReference.Average();
                GenerateThumbnail(progress, whiteReference, maxValue);
                RawFileWriter.WriteFramesAndHeader(measurement.Folder, "whiteref_measurement", new[] { averageFrameWhite }, rawHeader, null, whiteReference.ZalneTiaHeader);
            }

            if (darkReference?.Exists() == true)
            {
                AverageFrame averageFrameDark = darkReference.Average();
                GenerateThumbnail(progress, darkReference, maxValue);
                RawFileWriter.WriteFramesAndHeader(measurement.Folder, "darkref_measurement", new[] { averageFrameDark }, rawHeader, null, darkReference.ZalneTiaHeader);
            }
            measurement.CleanUp();
        }

        /// <summary>
        /// Generate thumbnail report
        /// </summary>
        /// <param name="pManager"></param>
        /// <param name="spectralReference"></param>
        /// <param name="maxValue"></param>
        private static void GenerateThumbnail(IBreezeProgress pManager, SpectralReference spectralReference, MaxValueForVisualization maxValue)
        {
            RawHeader rawHeader = spectralReference.RawFile.ReadHeader();
            ReferenceImageWriter imageGenerator = new ReferenceImageWriter(rawHeader, maxValue, new ImageHistogram());

            int[] rgbBands = rawHeader.RgbBands.Array();
            // Frames are read in chunks of this size, restricted to the header's RGB bands.
            // Progress advances by the chunk size per batch against a maximum of the reference's
            // frame count.
            int chunks = ApplyChangesHandler.DefaultChunks;
            pManager.SetMaximumAndReset(rawHeader.FrameCount.Value);
            foreach (List<Frames.RawFrame> frames in spectralReference.RawFile.ReadFramesIterator(chunks, rgbBands))
            {
                // On abort the loop stops early, but the image is still normalized and written
                // from the chunks already added.
                if (pManager.IsAborted())
                {
                    break;
                }
                imageGenerator.Add(frames);
                pManager.IncStep(chunks);
            }
            imageGenerator.NormalizeAndWriteToDisk(spectralReference);
        }
    }
}
