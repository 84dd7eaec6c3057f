using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Util;
using NLog;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.MetaData;

/// <summary>
/// Writes the thumbnail of a raw file beside it (same name, ".png" or ".jpg"): its RGB bands, one
/// image line per frame, normalised with the workflow's histogram settings.
/// </summary>
public static class ThumbnailGenerator
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private class FileImageWriter(LineWidth width, RgbBands rgbBands, MaxValueForVisualization maxValue,
        RtWorkflow.ImageHistogram histogram, SKRect? boundingBox, List<RtPixel> markedPixels, bool png)
        : Raw.ImageWriter.ImageWriter<string>(width, rgbBands, maxValue, histogram, boundingBox)
    {
        public override void WriteImageToDisk(string file, in SKBitmap image)
        {
            // Marked pixels (x = pixel, y = frame) are drawn in red.
            foreach (var pixel in markedPixels ?? [])
            {
                if (pixel.X >= 0 && pixel.Y >= 0 && pixel.X < image.Width && pixel.Y < image.Height)
                    image.SetPixel(pixel.X, pixel.Y, SKColors.Red);
            }

            WriteFileToDisk(file, image, png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90);
        }
    }

    /// <summary>
    /// Returns the file written.
    /// </summary>
    public static string Perform(IBreezeProgress progress, string rawFile, List<RtPixel> markedPixels, bool png,
        RtWorkflow.ImageHistogram histogram, SKRect? boundingBox, RgbBands rgbBands, string type, MaxSignal maxSignal)
    {
        var file = new RawFile(rawFile);
        var header = file.ReadHeader();
        var output = Path.ChangeExtension(rawFile, png ? ".png" : ".jpg");
        Logger.Debug($"Creating thumbnail {output} ({type})");
        progress?.SetMaximumAndReset(header.FrameCount.Value);
        var writer = new FileImageWriter(header.LineWidth, rgbBands ?? header.RgbBands, new MaxValueForVisualization(maxSignal),
            histogram, boundingBox, markedPixels, png);
        foreach (var frame in file.ReadSingleFrameIterator())
        {
            writer.Add(frame);
            progress?.IncStep();
        }

        writer.NormalizeAndWriteToDisk(output);
        progress?.Finished();
        return output;
    }
}
