/*
 * Replaces every band of a measurement with a median-filtered copy. The median is taken over a
 * square window that spans neighbouring pixels within a frame and neighbouring frames.
 * TransformImages reads the frames and lets ProcessImageMedianKernel build a new cube from them.
 * It then rewrites the raw file frame by frame with the original headers and tags the metadata as
 * smoothed.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Raw.FrameCubes;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using System;
using System.Collections.Generic;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class TransformSmooth
    {
        public static void TransformImages(IBreezeProgress progress, Measurement measurement, CommandArgs args)
        {
            progress.InfoText = "Applying smooth to " + measurement.Name;

            // KernelSize defaults to 3, which gives a 3 by 3 window.
            int kernelSize = args.GetValueInt("KernelSize", 3);
            var rawFile = measurement.RawFile;
            var rawHeader = rawFile.ReadHeader();
            var header = rawFile.ReadRawHeader();
            var frames = rawFile.ReadFrames();
            int oldFrames = rawHeader.FrameCount.Value;

            var newFrames = ProcessImageMedianKernel(rawHeader, frames, kernelSize).FrameList;

            using var writer = new RawFileFrameWriter(measurement.RawFile.File, rawHeader);
            writer.WriteRawHeader(header);

            progress.SetMaximumAndReset(oldFrames);
            for (int frameNo = 0; frameNo < oldFrames; frameNo++)
            {
                var data = newFrames[frameNo];
                writer.WriteFrame(data);

                progress.IncStep(1);
            }
            measurement.MetaDataProperties.Add("Transform", "Smooth");
            measurement.Save();

            measurement.CleanUp();
        }


        static RawFrameCube ProcessImageMedianKernel(RawHeader header, List<RawFrame> frames, int kernelSize)
        {
            // cm centres the window, so offsets run from -cm to kernelSize-1-cm. A size of 3 gives
            // -1 to 1, while an even 4 gives -2 to 1.
            int cm = kernelSize / 2;
            int kernelSquareSize = kernelSize * kernelSize;
            var pixelWidth = header.LineWidth.Value;
            var frameCount = header.FrameCount.Value;
            var bandCount = header.BandCount.Value;
            var frameCube = new RawFrameCube(header);

            // Threads split the frames, and each keeps its own buffer. All reads come from the
            // original frames, so filtered values never feed a neighbouring median.
            new RtThreader((_, start, end) =>
            {
                float[] buffer = new float[kernelSquareSize];
                int locCnt = 0;

                for (int band = 0; band < bandCount; band++)
                {
                    for (int y = start; y < end; y++)
                    {
                        for (int x = 0; x < pixelWidth; x++)
                        {
                            locCnt = 0;

                            for (int i = 0; i < kernelSize; i++)
                            {
                                for (int j = 0; j < kernelSize; j++)
                                {
                                    int xi = x + i - cm;
                                    int yj = y + j - cm;

                                    // Window positions outside the image are skipped, so at a
                                    // corner a 3 by 3 window holds only 4 values.
                                    if (xi >= 0 && xi < pixelWidth && yj >= 0 && yj < frameCount)
                                    {
                                        float value = frames[yj][(WavelengthIndex)band, (PixelIndex)xi];
                                        buffer[locCnt] = value;
                                        locCnt++;
                                    }
                                }
                            }

                            if (locCnt > 0)
                            {
                                Array.Sort(buffer, 0, locCnt);
                                // The median is the middle sorted value, or the upper of the two
                                // middle ones for an even count: the 4 values 1, 2, 5, 9 give
                                // buffer[2] = 5.
                                float medianValue = buffer[locCnt / 2];
                                frameCube[y, band, x] = medianValue;
                            }
                            else
                            {
                                // This is reached only when the loops add nothing, as with a
                                // KernelSize of zero or less, since any positive size includes the
                                // pixel itself.
                                frameCube[y, band, x] = 0;
                            }
                        }
                    }
                }
            }).Execute(frameCount);

            return frameCube;
        }
    }
}
