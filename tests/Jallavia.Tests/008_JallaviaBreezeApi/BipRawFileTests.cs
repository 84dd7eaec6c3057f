using System.Runtime.InteropServices;
using Jallavia.Breeze.Api.Util.Raw;
using Xunit;

namespace Jallavia.Tests.BreezeApi;

public class BipRawFileTests
{
    [Fact]
    public void BipFile_ReadsBackEachPixelsBands()
    {
        var raw = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cube.raw");
        // Two lines of 5 pixels and 3 bands, 16 bit, pixel after pixel: 100 * line + 10 * band + pixel.
        var values = new List<ushort>();
        for (var line = 0; line < 2; line++)
        for (var pixel = 0; pixel < 5; pixel++)
        for (var band = 0; band < 3; band++)
            values.Add((ushort)(100 * line + 10 * band + pixel));
        File.WriteAllBytes(raw, MemoryMarshal.AsBytes(values.ToArray().AsSpan()).ToArray());
        File.WriteAllText(Path.ChangeExtension(raw, ".hdr"),
            "ENVI\nsamples = 5\nlines = 2\nbands = 3\nheader offset = 0\ndata type = 12\ninterleave = bip\nbyte order = 0\n");

        var frames = new RawFile(raw).ReadFrames();

        Assert.Equal(2, frames.Count);
        foreach (var (band, pixel) in new[] { (0, 3), (2, 1) })
            Assert.Equal(100 + 10 * band + pixel, frames[1][band, pixel]);
    }
}
