using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Xunit;

namespace Jallavia.Tests.BreezeApi;

public class RawFileTests
{
    /// <summary>
    /// A ramp over line, band and pixel, so every value tells where it belongs.
    /// </summary>
    private static List<RawFrame> CreateFrames(int lines, BandCount bands, LineWidth width, BandNames names)
    {
        var frames = new List<RawFrame>();
        for (var line = 0; line < lines; line++)
        {
            var frame = new ShortFrame(bands, width, names);
            for (var band = 0; band < bands.Value; band++)
            for (var pixel = 0; pixel < width.Value; pixel++)
                frame[(WavelengthIndex)band, (PixelIndex)pixel] = line * 100 + band * 10 + pixel;
            frames.Add(frame);
        }

        return frames;
    }

    [Fact]
    public void EnviRawAndHeader_WrittenAndReadBack_KeepFramesAndHeaderFields()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var bands = new BandCount(3);
        var width = new LineWidth(4);
        var names = BandNames.FromSemiColonSeparatedWavelengthList("450.5;550;650.25");
        var frames = CreateFrames(5, bands, width, names);

        var written = RawFileWriter.WriteFramesAndHeader(folder, "cube", frames, names, new RgbBands(2, 1, 0), "  Comment = ramp\n");

        Assert.True(File.Exists(Path.Combine(folder, "cube.raw")));
        Assert.True(File.Exists(Path.Combine(folder, "cube.hdr")));
        var rawFile = new RawFile(written.File);
        var header = rawFile.ReadHeader();
        Assert.Equal(5, header.FrameCount.Value);
        Assert.Equal(3, header.BandCount.Value);
        Assert.Equal(4, header.LineWidth.Value);
        Assert.Equal(DataSize.Short, header.DataSize);
        Assert.Equal(names, header.BandNames);
        Assert.Equal([2, 1, 0], header.RgbBands.Array());
        Assert.Equal("ramp", new Description(header.Description).Get("Comment"));

        var readFrames = new FrameListFromRaw(rawFile.File);
        Assert.Equal(5, readFrames.Count);
        for (var line = 0; line < frames.Count; line++)
        {
            Assert.Equal(DataSize.Short, readFrames[line].DataType);
            for (var band = 0; band < 3; band++)
            for (var pixel = 0; pixel < 4; pixel++)
                Assert.True(line * 100 + band * 10 + pixel == readFrames[line][(WavelengthIndex)band, (PixelIndex)pixel],
                    $"line {line} band {band} pixel {pixel}: {readFrames[line][(WavelengthIndex)band, (PixelIndex)pixel]}");
        }

        // The average of the file is the mean over the lines, value by value.
        var average = rawFile.Average();
        Assert.Equal(200 + 2 * 10 + 3, average[(WavelengthIndex)2, (PixelIndex)3], 3);
    }

    [Fact]
    public void RawFileWriter_RefusesAnEmptyFrameList()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Assert.Throws<InvalidOperationException>(() => RawFileWriter.WriteFramesAndHeader(folder, "empty", new List<RawFrame>(), BandNames.FromIndex(1), null));
        Assert.False(File.Exists(Path.Combine(folder, "empty.raw")));
    }
}
