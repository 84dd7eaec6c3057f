/*
 * Writes a PNG thumbnail for a spectral reference, using the ImageWriter base set up from a raw
 * header's line width and RGB bands together with the visualisation settings. Write adds the
 * frames first, then normalises and saves.
 */
using System.Collections.Generic;
using SkiaSharp;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.RealTime.Frames;
using static Jallavia.Breeze.Api.Entry.Workflows.RtWorkflow;

namespace Jallavia.Breeze.Api.Util.Raw.ImageWriter;

public class ReferenceImageWriter : ImageWriter<SpectralReference>
{
    public ReferenceImageWriter(RawHeader header, MaxValueForVisualization maxValue, ImageHistogram imageHistogram) : base(header.LineWidth, header.RgbBands, maxValue, imageHistogram)
    {
    }

    /// <summary>
    /// The image is saved to the reference's ThumbnailPngFile path.
    /// </summary>
    public override void WriteImageToDisk(SpectralReference output, in SKBitmap image)
    {
        WritePngToDisk(output.ThumbnailPngFile, image);
    }

    public void Write(SpectralReference reference, IEnumerable<RawFrame> frames)
    {
        Add(frames);
        NormalizeAndWriteToDisk(reference);
    }
}
