/*
 * Raw frame files are written or queued, then read back and checked value by value. CreateFrames
 * fills each ShortFrame with a ramp that encodes its line, band and pixel. RawFileWriter writes
 * those frames with a header file, and RawFile, FrameListFromRaw, FrameIterator and
 * ByteArrayWriter read or copy them, so a wrong offset or interleave shows up as a wrong number.
 * Other tests hand-write a pixel-interleaved file with its header, check that an empty frame list
 * is refused, and check the live writer, which puts a binary header before the queued frames.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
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
            // A new frame per line, so no two list entries share their values.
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

        // The writer takes a base name and returns the written raw file. The last argument is free
        // description text holding one key = value line, which is read back below.
        var written = RawFileWriter.WriteFramesAndHeader(folder, "cube", frames, names, new RgbBands(2, 1, 0), "  Comment = ramp\n");

        Assert.True(File.Exists(Path.Combine(folder, "cube.raw")));
        Assert.True(File.Exists(Path.Combine(folder, "cube.hdr")));
        var rawFile = new RawFile(written.File);
        var header = rawFile.ReadHeader();
        // The header's counts come from the frame list and the frames' shape: 5 lines, 3 bands and
        // 4 pixels.
        Assert.Equal(5, header.FrameCount.Value);
        Assert.Equal(3, header.BandCount.Value);
        Assert.Equal(4, header.LineWidth.Value);
        Assert.Equal(DataSize.Short, header.DataSize);
        Assert.Equal(names, header.BandNames);
        // RgbBands(2, 1, 0) is written to the header and read back in the same order.
        Assert.Equal([2, 1, 0], header.RgbBands.Array());
        // Description parses the header's description text, so the key's value comes back without
        // the surrounding spaces or the newline.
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
        // Band 2, pixel 3 holds 23, 123, 223, 323 and 423 over the five lines. Their mean, 1115 /
        // 5 = 223, is the middle line's value, written as 200 + 2 * 10 + 3.
        Assert.Equal(200 + 2 * 10 + 3, average[(WavelengthIndex)2, (PixelIndex)3], 3);
    }

    /// <summary>
    /// Frames read without reuse belong to the caller: they keep their bytes after the reading ends,
    /// and one the caller drops is not held while the file streams on.
    /// </summary>
    [Fact]
    public void FramesReadWithoutReuse_BelongToTheCaller()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var names = BandNames.FromIndex(3);
        var raw = RawFileWriter.WriteFramesAndHeader(folder, "cube", CreateFrames(4, new BandCount(3), new LineWidth(5), names), names, null).File;

        // Copying the frames read from the file into a new file must reproduce the raw file byte
        // for byte, so reading and writing frames neither adds nor drops data.
        ByteArrayWriter.WriteFrames(Path.Combine(folder, "copy.raw"), new RawFile(raw).ReadFrames());
        Assert.Equal(File.ReadAllBytes(raw), File.ReadAllBytes(Path.Combine(folder, "copy.raw")));

        // With reuseFrame false every MoveNext is expected to hand out its own frame. The using
        // disposes the enumerator when the test ends.
        using var frames = FrameIterator.ReadSingleFramesIterator(raw, new RawFile(raw).ReadHeader(), reuseFrame: false).GetEnumerator();
        // Only a weak reference to the first frame leaves ReadDropped, so no strong reference to
        // it stays in this method.
        var first = ReadDropped(frames);
        // Advancing the stream moves the iterator on while the first frame is held only weakly; if
        // the iterator still referenced it, the collection below could not reclaim it.
        frames.MoveNext();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // The first frame was collected, so neither the caller nor the iterator kept it.
        Assert.False(first.IsAlive);
    }

    /// <summary>
    /// NoInlining keeps the strong reference to Current inside this method's own stack frame.
    /// Inlined into the test, the JIT could keep it alive in a local, and the weak reference would
    /// never be cleared.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference ReadDropped(IEnumerator<RawFrame> frames)
    {
        frames.MoveNext();
        return new WeakReference(frames.Current);
    }

    [Fact]
    public void RawFileWriter_RefusesAnEmptyFrameList()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Assert.Throws<InvalidOperationException>(() => RawFileWriter.WriteFramesAndHeader(folder, "empty", new List<RawFrame>(), BandNames.FromIndex(1), null));
        // This check runs after the throw and shows that no empty.raw is left behind by the
        // refusal.
        Assert.False(File.Exists(Path.Combine(folder, "empty.raw")));
    }

    [Fact]
    public void BipFile_ReadsBackEachPixelsBands()
    {
        var raw = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cube.raw");
        // Two lines of 5 pixels and 3 bands, 16 bit, pixel after pixel: 100 * line + 10 * band + pixel.
        var values = new List<ushort>();
        // Band is the innermost loop, so the three bands of a pixel lie next to each other, which
        // is the band-interleaved-by-pixel order the header names.
        for (var line = 0; line < 2; line++)
        for (var pixel = 0; pixel < 5; pixel++)
        for (var band = 0; band < 3; band++)
            values.Add((ushort)(100 * line + 10 * band + pixel));
        // MemoryMarshal.AsBytes lays the ushort values out in the machine's byte order. On a
        // little-endian machine this matches the header's byte order 0 (little endian in ENVI) and
        // data type 12 (unsigned 16 bit).
        File.WriteAllBytes(raw, MemoryMarshal.AsBytes(values.ToArray().AsSpan()).ToArray());
        File.WriteAllText(Path.ChangeExtension(raw, ".hdr"),
            "ENVI\nsamples = 5\nlines = 2\nbands = 3\nheader offset = 0\ndata type = 12\ninterleave = bip\nbyte order = 0\n");

        var frames = new RawFile(raw).ReadFrames();

        Assert.Equal(2, frames.Count);
        foreach (var (band, pixel) in new[] { (0, 3), (2, 1) })
            Assert.Equal(100 + 10 * band + pixel, frames[1][band, pixel]);
    }

    /// <summary>
    /// The live writer puts the binary header first and the queued frames after it. Finishing
    /// right after queueing writes the header again and leaves every frame in its own place.
    /// </summary>
    [Fact]
    public void LiveWriter_FinishedWithAHeader_KeepsEveryQueuedFrameAfterTheHeader()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "live.raw");
        var bands = new BandCount(50);
        var width = new LineWidth(1000);
        var header = new ZalneTiaHeader((uint)bands.Value, (uint)width.Value);
        // The header's length is taken from the bytes it creates, so the frame offsets below need
        // no fixed size.
        var headerLength = header.CreateHeader().Length;
        // One line's byte count is bands times pixels times DataSize.Short's value, which is used
        // here as bytes per value.
        var lineLength = bands.Value * width.Value * (int)DataSize.Short;
        // Builds 500 frames of 50 x 1000 values, each filled entirely with its own line number, so
        // the first value of a line tells which frame landed there.
        var frames = Enumerable.Range(0, 500).Select(line =>
        {
            var frame = new ShortFrame(bands, width, BandNames.FromIndex(bands.Value));
            for (var i = 0; i < frame.FrameSize; i++)
                frame[i] = line;
            return frame;
        }).ToList();

        var writer = new RawFileFrameWriter.Live(file, bands, width, DataSize.Short, header);
        writer.AddFrameToQueue(frames[0]);
        // The first frame is on disk before the others are queued and the writer is finished.
        Thread.Sleep(200);
        // The remaining 499 frames go into the queue right before Finish, which must still write
        // all of them.
        frames.Skip(1).ToList().ForEach(writer.AddFrameToQueue);
        // Finish is given the header again and returns the number of frames written, 500.
        Assert.Equal(frames.Count, writer.Finish(header).Value);

        var bytes = File.ReadAllBytes(file);
        // The file must hold exactly one header and 500 whole lines. The loop then checks that
        // line n starts with the value n, so no frame is shifted, dropped or overwritten by the
        // rewritten header.
        Assert.Equal(headerLength + frames.Count * lineLength, bytes.Length);
        for (var line = 0; line < frames.Count; line++)
            Assert.Equal(line, BitConverter.ToInt16(bytes, headerLength + line * lineLength));
        Directory.Delete(Path.GetDirectoryName(file)!, true);
    }
}
