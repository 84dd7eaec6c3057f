/*
 * Writes an 11 x 11 three-band measurement with MeasurementImageWriter and decodes the thumbnail
 * PNG. It checks that each band lands in its RGB channel, stretched over that band's own range.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw.ImageWriter;
using Jallavia.Breeze.Api.Util.Type;
using SkiaSharp;
using Xunit;

namespace Jallavia.Tests.BreezeApi.Jobs;

public class ImageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("image-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void MeasurementImageIsAStretchedRgbPngOfTheFrames()
    {
        // 11 lines of 11 pixels, 3 bands: red rises with the pixel, green falls with it, blue rises with the line.
        const int size = 11;
        var frames = Enumerable.Range(0, size).Select(line =>
        {
            var frame = new FloatFrame(new BandCount(3), new LineWidth(size), new BandNames(["450", "550", "650"]));
            // Values run from 0 to 1000 in steps of 100 on every band, so each channel spans
            // 0..1000 before stretching.
            for (var p = 0; p < size; p++)
            {
                frame[(WavelengthIndex)0, (PixelIndex)p] = p * 100;
                frame[(WavelengthIndex)1, (PixelIndex)p] = (size - 1 - p) * 100;
                frame[(WavelengthIndex)2, (PixelIndex)p] = line * 100;
            }
            return frame;
        }).ToList();
        var measurement = new Measurement(null, _dir);

        new MeasurementImageWriter(new LineWidth(size), new RgbBands(0, 1, 2), new MaxValueForVisualization(1000))
            .Write(measurement, frames);

        using var image = SKBitmap.Decode(measurement.ThumbnailPngFile);
        Assert.Equal(size, image.Width);
        Assert.Equal(size, image.Height);
        // Each channel is stretched from its lowest to its highest value onto 0..255.
        Assert.Equal(new SKColor(0, 255, 0), image.GetPixel(0, 0));
        Assert.Equal(new SKColor(255, 0, 255), image.GetPixel(size - 1, size - 1));
        var middle = image.GetPixel(size / 2, size / 2);
        Assert.InRange(middle.Red, 126, 129);
        Assert.InRange(middle.Green, 126, 129);
        Assert.InRange(middle.Blue, 126, 129);
    }
}
