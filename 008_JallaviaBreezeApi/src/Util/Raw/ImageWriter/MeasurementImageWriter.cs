/*
 * Writes measurement thumbnails, choosing PNG for small images or very tall ones and JPEG
 * otherwise. The nested Live class collects frames while they arrive. Its Finish call writes the
 * thumbnail and records the RGB bands and histogram range in the measurement's metadata.
 */
using SkiaSharp;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw.ImageWriter;

public class MeasurementImageWriter : ImageWriter<Measurement> {

    /// <summary>
    /// The width, RGB bands and maximum signal all come from the camera. The histogram is updated
    /// with the camera only when one is given; otherwise null is passed on.
    /// </summary>
    public MeasurementImageWriter(ICamera camera, SKRect? boundingBox = null, RtWorkflow.ImageHistogram histogram = null) : base(
        new LineWidth(camera.ImageWidth),
        RgbBands.FromCamera(camera),
        new MaxValueForVisualization(camera.MaxSignal),
        histogram?.UpdateWithCamera(camera),
        boundingBox) {
    }

    public MeasurementImageWriter(LineWidth width, RgbBands rgbBands, MaxValueForVisualization maxSignal, RtWorkflow.ImageHistogram histogram = null, SKRect? boundingBox = null) : base (width, rgbBands, maxSignal, histogram, boundingBox) {
    }


    public override void WriteImageToDisk(Measurement measurement, in SKBitmap image) {
        if (ShouldWritePng(Count, Width)) {
            WritePngToDisk(measurement.ThumbnailPngFile, in image); 
        } else {
            WriteJpgToDisk(measurement.ThumbnailJpgFile, in image);
        }
    }

    private static bool ShouldWritePng(int frames, int width) {
        // The product is the bitmap's size at 4 bytes per pixel. With 1024 pixels per row, 20 rows
        // give 81920, which is under 100000, so PNG is used. 100 rows give 409600, so JPEG is used
        // unless there are at least 65535 rows.
        if ((long)(frames * 4) * width < 100000 || frames >= 65535) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Wraps a writer that has no bounding box, so rows keep the full line width.
    /// </summary>
    public class Live {
        protected readonly MeasurementImageWriter ImageWriter;

        public Live(LineWidth lineWidth, RgbBands rgbBands, MaxValueForVisualization maxValue, RtWorkflow.ImageHistogram histogram) {
            ImageWriter = new MeasurementImageWriter(lineWidth, rgbBands, maxValue, histogram);
        }
        public Live(ICamera camera, RtWorkflow.ImageHistogram histogram = null) : this(new LineWidth(camera.ImageWidth), RgbBands.FromCamera(camera), new MaxValueForVisualization(camera.MaxSignal), histogram?.UpdateWithCamera(camera)) {
        }

        public void AddFrames(RtFrameStackList frameStacks) {
            foreach (var frame in frameStacks) {
                // The reflectance frame is taken when present, otherwise the raw frame.
                AddFrame(frame.ReflectanceOrRawFrame);
            }
        }

        public void AddFrame(RawFrame frame)
        {
            ImageWriter.Add(frame);
        }
        public void AddFrame(RtFrame frame)
        {
            ImageWriter.Add(frame);
        }

        public void Finish(Measurement measurement) {
           Finish(measurement, ImageWriter);
        }

        protected static void Finish(Measurement measurement, MeasurementImageWriter imageWriter) {
            // With no rows queued, nothing is written and no metadata is added.
            if (imageWriter.Count == 0) {
                return;
            }
            imageWriter.NormalizeAndWriteToDisk(measurement);
            var metaSettings = measurement.MetaDataProperties;
            metaSettings.Add("RgbBands", imageWriter.RgbBands.ToCommaSeparatedString());
            // The range values are joined with semicolons, each formatted through
            // RtDataFormat.ToString with 6.
            metaSettings.Add("HistogramRange", string.Join(";", imageWriter.GetRange().Select(r => RtDataFormat.ToString(r, 6))));
        }
    }
}
