/*
 * Rotates a measurement's image cube by 90 degrees left or right, swapping the frame axis and the
 * pixel axis within each band. TransformImages picks a direction, builds the rotated RawFrameCube,
 * saves it over the measurement's raw file and records the direction in the metadata. Each
 * rotation creates a cube whose line width is the old frame count and whose frame count is the old
 * line width, and copies header values into it. It then moves every sample band by band, with
 * threaded work split over the old pixel columns.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Util.Raw.FrameCubes;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class TransformRotate
    {
        public static void TransformImages(IBreezeProgress progress, Measurement measurement, bool rotateRight = false)
        {
            progress.InfoText = "Rotating image " + measurement.Name + " to " + (rotateRight ? "right" : "left");
            var rawFile = measurement.RawFile;

            var rotatedCube = rotateRight ? RotateRight(progress, rawFile) : RotateLeft(progress, rawFile);

            rotatedCube.Save(rawFile.File);

            measurement.MetaDataProperties.Add("Rotated", rotateRight ? "Right" : "Left");
            measurement.Descriptors.Clear();
            measurement.Save();
        }



        public static RawFrameCube RotateLeft(IBreezeProgress progress, IRawFile rawFile)
        {
            var rawHeader = rawFile.ReadHeader();

            // Width and frame count swap, so 4 pixels over 3 frames becomes 3 pixels over 4
            // frames. Band count, data size and band names stay the same.
            var cube = new RawFrameCube(
                rawHeader.BandCount,
                new LineWidth(rawHeader.FrameCount.Value),
                new FrameCount(rawHeader.LineWidth.Value),
                rawHeader.DataSize,
                rawHeader.BandNames);

            SetCubeHeaderValues(rawHeader, cube);
            var bandCount = rawHeader.BandCount.Value;
            var oldPixels = rawHeader.LineWidth.Value;
            var newPixel = cube.Width.Value;

            var targetFrames = cube.FrameList;
            var frames = rawFile.ReadFrames();

            progress.SetMaximumAndReset(bandCount);
            for (int b = 0; b < bandCount; b++)
            {
                new RtThreader((_, start, end) =>
                {
                    for (int x = start; x < end; x++)
                    {
                        // Pixel x of frame y lands in frame oldPixels-1-x at pixel y, so with 4
                        // pixels source pixel 0 goes to the last frame. Each x owns a distinct
                        // target frame, so no two threads write the same frame.
                        var frameTarget = targetFrames[oldPixels - 1 - x];
                        for (int y = 0; y < newPixel; y++)
                        {
                            var source = frames[y];
                            frameTarget[(WavelengthIndex)b, (PixelIndex)y] = source[(WavelengthIndex)b, (PixelIndex)x];
                        }
                    }
                }).Execute(oldPixels);

                progress.IncStep(1);
            }

            return cube;
        }


        public static RawFrameCube RotateRight(IBreezeProgress progress, IRawFile rawFile)
        {
            var rawHeader = rawFile.ReadHeader();
            var cube = new RawFrameCube(
                rawHeader.BandCount, 
                new LineWidth(rawHeader.FrameCount.Value), 
                new FrameCount(rawHeader.LineWidth.Value), 
                rawHeader.DataSize, 
                rawHeader.BandNames);

            SetCubeHeaderValues(rawHeader, cube);

            int bandCount = rawHeader.BandCount.Value;
            int oldPixels = rawHeader.LineWidth.Value;
            int oldFrames = rawHeader.FrameCount.Value;
            int newPixel = cube.Width.Value;

            var targetFrames = cube.FrameList;
            var frames = rawFile.ReadFrames();

            progress.SetMaximumAndReset(bandCount);
            for (int b = 0; b < bandCount; b++)
            {
                new RtThreader((_, start, end) =>
                {
                    for (int x = start; x < end; x++)
                    {
                        // Pixel x of frame y lands in frame x at pixel oldFrames-1-y, so with 3
                        // frames the first source frame fills the last pixel of each target frame.
                        var frameTarget = targetFrames[x];
                        for (int y = 0; y < newPixel; y++)
                        {
                            var source = frames[y];
                            frameTarget[(WavelengthIndex)b, (PixelIndex)(oldFrames - 1 - y)] = source[(WavelengthIndex)b, (PixelIndex)x];
                        }
                    }
                }).Execute(oldPixels);
                progress.IncStep(1);
            }

            return cube;
        }

        /// <summary>
        /// Only RgbBands, ReferenceTarget and Description are carried over beyond what the cube
        /// constructor already received.
        /// </summary>
        static void SetCubeHeaderValues(
            RawHeader header,
            RawFrameCube cube)
        {
            cube.RgbBands = header.RgbBands;
            cube.ReferenceTarget = header.ReferenceTarget;
            cube.Description = header.Description;
        }
    }
}
