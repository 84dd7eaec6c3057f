using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Tests.BreezeApi;

/// <summary>
/// Frames and reference files for the tests that run workflows through BreezeApi.
/// </summary>
internal static class WorkflowFrames
{
    public static ShortFrame Frame(int bands, int width, long frameNumber, Func<int, int, short> valueOfBandAndPixel)
    {
        var frame = new ShortFrame(new BandCount(bands), new LineWidth(width), BandNames.FromIndex(bands))
        {
            PixelLine = new PixelLineWithTimestamp(frameNumber) { InTime = 1000 + frameNumber }
        };
        for (var b = 0; b < bands; b++)
            for (var p = 0; p < width; p++)
                frame[b, p] = valueOfBandAndPixel(b, p);
        return frame;
    }

    /// <summary>
    /// Writes five frames of one value as a raw reference file in the folder and returns its path.
    /// </summary>
    public static string WriteReference(string folder, int bands, int width, string name, short value)
    {
        var frames = Enumerable.Range(0, 5).Select(i => (RawFrame)Frame(bands, width, i, (_, _) => value)).ToList();
        var bandNames = BandNames.FromIndex(bands);
        RawFileWriter.WriteFramesAndHeader(folder, name, frames, bandNames, RgbBands.FromDefault(new BandCount(bands), bandNames), "test");
        return Directory.GetFiles(folder, name + "*.raw").Single();
    }
}
