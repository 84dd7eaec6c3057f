using System.Buffers.Binary;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;


namespace Jallavia.Breeze.Api.Util.Raw;

/// <summary>
/// Provides iteration over frames in a raw image file.
/// </summary>
public class FrameIterator : IDisposable
{
    // The raw image file.
    private readonly string _file;
    // The raw image frame header.
    private readonly RawHeader _header;
    // The specific bands to use.
    private readonly int[]? _bands;
    // Should the object be reused.
    private readonly bool _reuseFrame;
    // The frame offset
    private readonly long _frameOffset;
    // The pixel start position of the frame.
    private readonly int _pixelStart;
    // The pixel end position of the frame.
    private readonly int _pixelEnd;
    // The number of frames to read in each iteration.
    private readonly int _chunks;
    // The current frame number.
    private int _currentFrame;
    // The stream for reading the raw image file.
    private FileStream? _fs;
    // The total number of frames in the raw image file.
    private int _frameCountValue;
    // The line width of the raw image file.
    private int _lineWidth;
    // The size of the data in the raw image file.
    private int _dataSizeValue;
    // The frame subset width. Number of pixels to read from the current frame.
    private int _subsetWidth;
    // The frame subset width in bytes.
    private int _subsetBytes;
    // The total buffer size.
    private int _bufferSize;
    // The Size of one frame line in bytes
    private int _bandSize;
    // The Size in bytes of one pixel across all bands.
    private int _pixelStrideBIP;
    // The Number of bands in the raw image file.
    private int _fullBandCount;
    // The Number of bands read from the raw image file. With band subsetting, can be lower than full Band Count.
    // Determines the buffer size
    private int _readBandCount;
    // The Size of one full, complete frame in bytes
    private int _frameSize;
    // An array of RawFrame objects.
    private RawFrame[] _frames = null!;
    // An array of FloatFrame objects.
    private FloatFrame[]? _scalingFrames;
    // The bad pixels associated with the raw image file.
    private readonly BadPixels _badPixels = new (new List<ZalneTiaHelper.BadPixel>(), false);
    // The number of bands.
    private BandCount? _bandCount;
    // The data size of the raw image file.
    private DataSize _dataSize = default;
    // The band names of the raw image file.
    private BandNames? _bandNames;
    // The interleave of the raw image file.
    private Interleave _interleave = default;
    // The byte order of the raw image file.
    private ByteOrder _byteOrder = default;
    // The scaling factor for the scaling frames, if any.
    private float? _scaling;
    // The offset of the raw image file header.
    private long _headerOffset;
    // BSQ byte offset of band i, frame 0
    private long[]? _bsqOffsets;

    /// <summary>
    /// Provides iteration over frames in a raw image file.
    /// </summary>
    /// <param name="file"> The raw image file. </param>
    /// <param name="header"> The header of the raw file. </param>
    /// <param name="bands"> Bands to use. </param>
    /// <param name="reuseFrame">Determines whether to reuse the frame object between iterations.</param>
    /// <param name="frameOffset"> Adjusts the frame number stored in the header of a raw file so that each chunk has a unique frame number.</param>
    /// <param name="pixelStart">The starting pixel position for reading data.</param>
    /// <param name="pixelEnd">The ending pixel position for reading data.</param>
    /// <param name="chunks">The number of frames to read in each iteration.</param>
    public FrameIterator(string file, RawHeader header, int[]? bands = null, bool reuseFrame = true, long frameOffset = 0, int pixelStart = 0, int? pixelEnd = null, int chunks = 1)
    {
        _file = file;
        _header = header;
        _bands = bands;
        _reuseFrame = reuseFrame;
        _frameOffset = frameOffset;
        _pixelStart = pixelStart;
        // Defaults to the full line width, so the subset covers every pixel unless a narrower
        // range is given; a header without a line width throws here.
        _pixelEnd = pixelEnd ?? header.LineWidth!.Value;
        _chunks = chunks;
        Initialize();
    }

    /// <summary>
    /// Gets the index of the current frame in the sequence of frames being iterated over.
    /// </summary>
    public int CurrentFrame => _currentFrame;

    /// <summary>
    /// Gets the total number of frames available for iteration.
    /// </summary>
    public int FrameCount => _frameCountValue;

    /// <summary>
    /// Order matters: the sizes below feed the buffer size, and the reuse frames must be built
    /// after _bandCount is replaced with the read band count.
    /// </summary>
    private void Initialize()
    {
        _headerOffset = _header.HeaderOffset;
        // The stream starts at the header offset, but every read path seeks to an absolute offset,
        // so this position is only an initial value.
        _fs = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.Read) { Position = _headerOffset };

        _bandCount = _header.BandCount;
        _fullBandCount = _bandCount.Value;
        _lineWidth = _header.LineWidth!.Value;
        _dataSize = _header.DataSize;
        _bandNames = _header.BandNames;
        _interleave = _header.Interleave;
        _byteOrder = _header.ByteOrder;
        _scaling = _header.GetScaling();

        _dataSizeValue = (int)_dataSize;
        _frameCountValue = _header.FrameCount!.Value;
        _subsetWidth = _pixelEnd - _pixelStart;
        _subsetBytes = _subsetWidth * _dataSizeValue;
        _bandSize = _lineWidth * _dataSizeValue;
        // Example: 2-byte samples over 186 bands give a 372-byte stride, which is the size of one
        // pixel across all bands.
        _pixelStrideBIP = _dataSizeValue * _fullBandCount;   // one full pixel across all bands — no pixelStart
        // Example: 186 bands of 1024 pixels at 2 bytes give 186 × 2048 = 380,928 bytes per frame.
        _frameSize = _fullBandCount * _bandSize;   // one full frame in bytes

        // Band subsets apply only to BSQ and BIL; in BSQ_WHOLE the requested bands are ignored and
        // every band is read.
        _readBandCount = _bands != null &&
                         (_interleave == Interleave.BSQ || _interleave == Interleave.BIL)
            ? _bands.Length
            : _fullBandCount;

        _bandCount = new BandCount(_readBandCount);  // frames carry only the bands being read
        // One frame's read buffer: subset bytes per band times bands read, e.g. 100 pixels × 2
        // bytes × 3 bands = 600 bytes.
        _bufferSize = _subsetBytes * _readBandCount;

        _frames = new RawFrame[_chunks];
        _scalingFrames = new FloatFrame[_chunks];

        // Pre-allocate reuse frames once — these are referenced by the consumer.
        // Single-frame sequential loops (_chunks=1 with partial band subset) hit
        // this and benefit most: one allocation per file instead of one per frame.
        if (_reuseFrame)
        {
            // In reuse mode every chunk slot holds one frame, so consumers receive the same
            // objects again on each call and must copy data they keep.
            for (var i = 0; i < _chunks; i++)
            {
                _frames[i] = RawHelper.CreateFrame(_dataSize, _bandCount, new LineWidth(_subsetWidth), _bandNames);
                if (_scaling != null)
                    _scalingFrames[i] = (FloatFrame)RawHelper.CreateFrame(DataSize.Float, _bandCount, new LineWidth(_subsetWidth), _bandNames);
            }
        }

        // Compute BSQ per-band base offsets.
        // Without this, each band read does a Seek + Read vs. one sequential Read
        // for BIL/BSQ_WHOLE. On spinning-disk and network paths (SMB/NFS) this
        // difference dominates total read time.
        if (_interleave == Interleave.BSQ)
        {
            _bsqOffsets = new long[_readBandCount];
            for (var i = 0; i < _readBandCount; i++)
            {
                var sourceBand = _bands == null ? i : _bands[i];
                // BSQ stores each band for all frames together, so band b starts b × frames ×
                // lineWidth samples past the header; the pixel start is added once here.
                _bsqOffsets[i] = _headerOffset +
                                    (((long)sourceBand * _frameCountValue * _lineWidth) + _pixelStart) * _dataSizeValue;
            }
        }
    }

    /// <summary>
    /// Determines whether there are more frames to iterate over.
    /// </summary>
    /// <returns>True if there are more frames; otherwise, false.</returns>
    public bool HasMoreFrames() => _currentFrame < _frameCountValue;

    /// <summary>
    /// Positions the iterator at a specific frame index, allowing random access to frames.
    /// </summary>
    /// <param name="frameIndex">The index of the frame to seek to.</param>
    public void SeekToFrame(int frameIndex) =>
        _currentFrame = Math.Clamp(frameIndex, 0, _frameCountValue);

    /// <summary>
    /// Reads and returns a frame at a specific frame index, allowing random access to frames.
    /// </summary>
    /// <param name="frameIndex">The index of the frame to read.</param>
    /// <returns>A RawFrame object representing the frame at the specified index.</returns>
    public RawFrame ReadFrameAt(int frameIndex)
    {
        SeekToFrame(frameIndex);
        return ReadNext();
    }

    /// <summary>
    /// Retrieves the next set of chunks from the iterator.
    /// </summary>
    /// <returns>A list of RawFrame objects representing the next set of chunks.</returns>
    public List<RawFrame> NextChunks()
    {
        var frames = new List<RawFrame>();

        // The last chunk can be shorter than _chunks, or empty, when the frames run out.
        for (var i = 0; i < _chunks && _currentFrame < _frameCountValue; i++)
        {
            frames.Add(ReadNext(i));
        }

        if (_scaling != null)
        {
            var scalingResult = new List<RawFrame>();
            var scale = _scaling.Value;

            for (var fIndex = 0; fIndex < frames.Count; fIndex++)
            {
                var frame = frames[fIndex];
                // In reuse mode the scaled frame sits at the same chunk index as its raw frame, so
                // both are overwritten on the next call.
                var scalingFrame = _reuseFrame ? 
                    _scalingFrames![fIndex] : 
                    (FloatFrame)RawHelper.CreateFrame(DataSize.Float, _bandCount!, new LineWidth(_subsetWidth), _bandNames);

                var scalingOriginalArr = scalingFrame.OrigLine;
                // Walks frame.FrameSize values, which covers the read bands and the subset width
                // only.
                for (var i = 0; i < frame.FrameSize; i++)
                {
                    scalingOriginalArr[i] = frame[i] * scale;
                }

                scalingResult.Add(scalingFrame);
            }

            return scalingResult;
        }

        return frames;
    }

    /// <summary>
    /// Returns a scaling frame with scaled values if scaling is needed,
    /// otherwise returns the original raw frame.
    /// </summary>
    private RawFrame GetScalingFrameOrRaw(RawFrame rawFrame, int indexInChunkedFramesArray)
    {
        // Without a header scaling factor the raw frame is returned unchanged.
        if (_scaling == null)
        {
            return rawFrame;
        }

        var scale = _scaling.Value;

        // Get or create scaling frame
        var scalingFrame = _reuseFrame ? 
            _scalingFrames![indexInChunkedFramesArray] : 
            (FloatFrame)RawHelper.CreateFrame(DataSize.Float, _bandCount!, new LineWidth(_subsetWidth), _bandNames);

        var scalingOriginalArr = scalingFrame.OrigLine;
        for (var i = 0; i < rawFrame.FrameSize; i++)
        {
            scalingOriginalArr[i] = rawFrame[i] * scale;
        }

        return scalingFrame;
    }

    /// <summary>
    /// Reads and returns the next frame in the sequence.
    /// </summary>
    /// <param name="indexInChunkedFramesArray">The index of the frame to read in the chunked frames array.</param>
    /// <returns>A RawFrame object representing the next frame.</returns>
    public RawFrame ReadNext(int indexInChunkedFramesArray = 0)
    {
        RawFrame frame;
        if (_reuseFrame)
        {
            frame = _frames![indexInChunkedFramesArray];
        }
        else
        {
            // No object reuse scenario: create new object for every frame.
            frame = RawHelper.CreateFrame(_dataSize, _bandCount!, new LineWidth(_subsetWidth), _bandNames);
        }

        // The buffer is created lazily once per frame; reused frames keep it across reads, sized
        // for the band and pixel subset.
        if (frame.PixelLine.PixelData is null)
        {
            var buffer = new byte[_bufferSize];
            frame.PixelLine.PixelData = new DataBuffer(ref buffer);
        }

        var byteArray = frame.PixelLine.PixelData.Data;

        if (_interleave == Interleave.BSQ)
        {
            // Read one band at a time across all frames
            for (var b = 0; b < _readBandCount; b++)
            {
                // Adds the frame's position inside the band block to the band base offset, e.g.
                // frame 5 at width 1024 and 2 bytes adds 10,240 bytes.
                var offset = _bsqOffsets![b] + ((long)_currentFrame * _lineWidth) * _dataSizeValue;
                _fs!.Seek(offset, SeekOrigin.Begin);
                // Bands go back to back in the buffer, as in one line of a BIL file.
                _fs.Read(byteArray, b * _subsetBytes, _subsetBytes);
            }

            // The loop above has laid the frame out band by band, the band-major layout that the
            // frames copy as BSQ.
            frame.CopyFromBuffer(frame.PixelLine, Interleave.BSQ, _byteOrder);
        }
        else if (_interleave == Interleave.BIL)
        {
            var frameOffset = _headerOffset + ((long)_currentFrame * _frameSize);
            // The fast path applies only when the whole frame is wanted; _bufferSize then equals
            // _frameSize.
            if (_bands == null && _pixelStart == 0 && _subsetWidth == _lineWidth)
            {
                // Fast path: entire frame in one sequential read
                _fs!.Seek(frameOffset, SeekOrigin.Begin);
                _fs.Read(byteArray, 0, _bufferSize);
            }
            else
            {
                if (_bands == null)
                {
                    // Pixel range only: read _readBandCount bands × _subsetBytes each
                    for (int b = 0; b < _readBandCount; b++)
                    {
                        // Each band line is _bandSize bytes long, so the pixel start is skipped
                        // again within every band.
                        var bandOffset = frameOffset + (b * _bandSize) + (_pixelStart * _dataSizeValue);
                        _fs!.Seek(bandOffset, SeekOrigin.Begin);
                        _fs.Read(byteArray, b * _subsetBytes, _subsetBytes);
                    }
                }
                else
                {
                    // Specific bands: read _readBandCount bands × _subsetBytes each
                    var destOffset = 0;
                    foreach (var bandIdx in _bands!)
                    {
                        // bandIdx indexes the file's bands, so each must be below the full band
                        // count or the seek lands in another frame.
                        var bandOffset = frameOffset + (bandIdx * _bandSize) + (_pixelStart * _dataSizeValue);
                        _fs!.Seek(bandOffset, SeekOrigin.Begin);
                        _fs.Read(byteArray, destOffset, _subsetBytes);
                        destOffset += _subsetBytes;
                    }
                }
            }

            // A BIL line of the file is band-major, the layout that the frames copy as BSQ.
            frame.CopyFromBuffer(frame.PixelLine, Interleave.BSQ, _byteOrder);
        }
        else if (_interleave == Interleave.BSQ_WHOLE)
        {
            // BSQ_WHOLE (a "bip" header) is read as pixel-interleaved here: the subset begins
            // _pixelStart full pixel strides into the frame.
            var frameOffset = _headerOffset + (long)_currentFrame * _frameSize + _pixelStart * _pixelStrideBIP;
            // Reads every band for the subset pixels, which matches _bufferSize because band
            // subsets are not applied in this layout.
            var readSize = _subsetWidth * _pixelStrideBIP;
            _fs!.Seek(frameOffset, SeekOrigin.Begin);
            _fs.Read(byteArray, 0, readSize);
            frame.CopyFromBuffer(frame.PixelLine, Interleave.BSQ_WHOLE, _byteOrder);
        }

        // The frame offset shifts numbering so that frames from separate files or chunks get
        // unique numbers.
        frame.PixelLine.FrameNumber = _frameOffset + _currentFrame;
        frame.PixelLine.InTime = PrecisionTime.UtcTicks;
        frame.PixelLine.PixelData.SetData(ref byteArray);

        // Advanced before bad pixel handling, so CurrentFrame already points to the next frame
        // when this one is returned.
        _currentFrame++;

        if (_badPixels != null && _badPixels.IsApply())
        {
            _badPixels.Apply(frame);
        }

        return frame;
    }

    /// <summary>
    /// Skips the specified number of frames in the sequence.
    /// </summary>
    /// <param name="count">The number of frames to skip.</param>
    public void Skip(int count = 1)
    {
        // Not clamped; moving past FrameCount just makes HasMoreFrames false.
        _currentFrame += count;
    }

    /// <summary>
    /// Releases all resources used by the FrameIterator.
    /// </summary>
    public void Dispose()
    {
        _fs?.Dispose();
        _fs = null;

        // _frames is declared non-null, so the null-forgiving comparison lets Dispose run twice
        // without throwing.
        if (_frames != null!)
        {
            foreach (var f in _frames)
                ClearFrameData(f);

            _frames = null!;
        }

        _scalingFrames = null!;
    }

    private static void ClearFrameData(RawFrame frame)
    {
        if (frame?.PixelLine?.PixelData?.Data is not null)
            frame.PixelLine.PixelData.Clear();
    }

    /// <summary>
    /// Reads frames from a raw file as an iterator.
    /// </summary>
    /// <param name="file">The path to the raw file.</param>
    /// <param name="header">The header of the raw file.</param>
    /// <param name="chunks">The number of frames to read in each iteration.</param>
    /// <param name="bands">The bands to read from the file.</param>
    /// <param name="frameOffset"> Adjusts the frame number stored in the header of a raw file so that each chunk has a unique frame number.</param>
    /// <param name="reuseFrame">Determines whether to reuse the frame object between iterations.</param>
    /// <param name="pixelStart">The starting pixel position for reading data.</param>
    /// <param name="pixelEnd">The ending pixel position for reading data.</param>
    /// <returns>An enumerable collection of lists of RawFrames.</returns>
    public static IEnumerable<List<RawFrame>> ReadFramesIterator(string file, RawHeader header, int chunks = 1, int[]? bands = null, long frameOffset = 0, bool reuseFrame = true, int pixelStart = 0, int? pixelEnd = null)
    {
        // Disposal runs only when enumeration ends or the enumerator is disposed, so abandoning
        // the loop early leaves the file open.
        using var iterator = new FrameIterator(file, header, bands, reuseFrame, frameOffset, pixelStart, pixelEnd, chunks);
        while (iterator.HasMoreFrames())
        {
            yield return iterator.NextChunks();
        }
    }

    /// <summary>
    /// Reads single frames from a raw file.
    /// </summary>
    /// <param name="file">The path to the raw file.</param>
    /// <param name="header">The header of the raw file.</param>
    /// <param name="bands">The bands to read from the file.</param>
    /// <param name="frameOffset"> Adjusts the frame number stored in the header of a raw file so that each chunk has a unique frame number.</param>
    /// <param name="reuseFrame">Determines whether to reuse the frame object between iterations.</param>
    /// <param name="pixelStart">The starting pixel position for reading data.</param>
    /// <param name="pixelEnd">The ending pixel position for reading data.</param>
    /// <returns>An enumerable collection of RawFrames.</returns>
    public static IEnumerable<RawFrame> ReadSingleFramesIterator(string file, RawHeader header, int[]? bands = null,
        long frameOffset = 0, bool reuseFrame = true, int pixelStart = 0, int? pixelEnd = null)
    {
        foreach (var chunks in ReadFramesIterator(file, header, 1, bands, frameOffset, reuseFrame, pixelStart, pixelEnd))
        {
            if (chunks == null)
                continue;
            foreach (var chunk in chunks)
                yield return chunk;
        }
    }
}
