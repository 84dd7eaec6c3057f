/*
 * Removes the overlapping bands at a detector jump from a measurement's raw data and rescales the
 * bands after it so their level matches the bands before it. TransformImages finds the overlap
 * from the header's band names. When one exists, it rewrites the raw file through AdjustOverlap,
 * and also the dark and white references if both are present, all with the same trimmed band
 * names. It then records the adjustment in metadata and saves. AdjustOverlap rewrites each file in
 * place, one frame at a time, processing columns in parallel.
 */
using Jallavia.Hardware.Device.Util;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Frames;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class DetectorJump
    {
        public static void  TransformImages(IBreezeProgress progress, Measurement measurement)
        {
            RawHeader rawHeader = measurement.RawFile.ReadHeader();
            BandNames bandNames = rawHeader.BandNames;
            
            (int start, int end, int overlapSize) = bandNames.FindOverlap();
            // A negative start means no overlap was found, and the measurement is left untouched.
            if (start >= 0)
            {
                progress.InfoText = "Applying detector jump adjustment to " + measurement.Name;
                progress.SetIndeterminate(true);
                BandNames trimmedBandNames = bandNames.RemoveOverlap((start, end, overlapSize));
                AdjustOverlap(progress, measurement.RawFile, trimmedBandNames, (start, end, overlapSize));

                if (measurement.HasBothReferences)
                {
                    AdjustOverlap(progress, measurement.DarkReference, trimmedBandNames, (start, end,overlapSize));
                    AdjustOverlap(progress, measurement.WhiteReference, trimmedBandNames, (start, end, overlapSize));
                }
                measurement.MetaDataProperties.Add("DetectorJumpAdjustment", "True");
                // rawHeader is the raw file's cached header, which AdjustOverlap updated to the trimmed count.
                measurement.MetaDataProperties.Add("Wavelength", rawHeader.BandCount.Value.ToString()); //Rewrite for Wavelength is needed after detector jump op
                measurement.Save();
                measurement.CleanUp();
            }
        }
        private static void AdjustOverlap(IBreezeProgress progress, IRawFile rawFile, BandNames adjustedBandNames, (int start, int end, int overlapEnd) overlap )
        {
            // All frames are loaded into a list before the writer opens rawFile.File, which is the
            // same file being rewritten.
            List<RawFrame> frames = rawFile.ReadFrames();
            byte[] rawHeaderBytes = rawFile.ReadRawHeader();
            RawHeader rawHeader = rawFile.ReadHeader();

            BandCount inCount = rawHeader.BandCount;
            int overlapSize = overlap.end - overlap.start;
            // Example: with 100 input bands, start 10 and end 14, the output has 96 bands.
            BandCount adjustedBandCount = new BandCount(inCount.Value - overlapSize);
            // One output frame is reused for every input frame. The header gets the new band count
            // and names before the writer is created from it.
            RawFrame overlapFrame = RawHelper.CreateFrame(frames[0].DataType, adjustedBandCount, rawHeader.LineWidth, adjustedBandNames);
            rawHeader.BandCount = adjustedBandCount;
            rawHeader.BandNames = adjustedBandNames;
            using (RawFileFrameWriter writer = new RawFileFrameWriter(rawFile.File, rawHeader))
            {
                writer.WriteRawHeader(rawHeaderBytes);
                int frameCount = rawHeader.FrameCount.Value;
                progress.SetMaximumAndReset(frameCount);
                for (int i = 0; i < frameCount; i++)
                {
                    RawFrame inRawFrame = frames[i];
                    int columns = inRawFrame.Columns.Value;
                    RtThreader rtThreader = new RtThreader((_, start, end) =>
                    { //Col-step 
                        for (int column = start; column < end; column++)
                        {
                            float inSum = 0;
                            int inCnt = 0;
                            // Level before the jump is the mean of bands start through end-2 for
                            // this column. Data is band-major, so a band's pixel sits at column +
                            // band * columns.
                            for (int band = overlap.start; band < overlap.end-1; band++)
                            {
                                inSum += inRawFrame[(WavelengthIndex)band, (PixelIndex)column];
                                inCnt++;
                            }
                            inSum /= inCnt;
                            
                            float outSum = 0.0f;
                            int outCnt = 0;
                            // Level after the jump is the mean of bands end through overlapEnd
                            // inclusive.
                            for (int band = overlap.end; band <= overlap.overlapEnd; band++)
                            {
                                outSum += inRawFrame[(WavelengthIndex)band, (PixelIndex)column];
                                outCnt++;
                            }
                            outSum /= outCnt;

                            if (outSum > 0.0)
                            {
                                // Example: a before-jump mean of 200 and an after-jump mean of 250
                                // give factor 0.8, which scales every later band in this column.
                                float factor = inSum / outSum;
                                //copy before band-jump
                                for (int band = 0, pixelIdx = column; band < overlap.start; band++, pixelIdx += columns)
                                {
                                    overlapFrame[pixelIdx] = inRawFrame[pixelIdx];
                                }
                                //Adjust data after band-jump
                                for (int wavelengthIdx = overlap.end, outIdx = column + (wavelengthIdx - overlapSize) * columns, inIdx = column + wavelengthIdx * columns; wavelengthIdx < inCount.Value;
                                    wavelengthIdx++, outIdx+= columns, inIdx += columns)
                                {
                                    overlapFrame[outIdx] = inRawFrame[inIdx]*factor;
                                }

                            }
                        }
                    });
                    rtThreader.Execute(columns);
                    writer.WriteFrame(overlapFrame);
                    progress.IncStep();
                }
                // The text header is rewritten from the updated rawHeader only after all frames
                // have been written.
                RawFileHeaderWriter.WriteHeader(rawHeader);
            }
        }
    }
}
