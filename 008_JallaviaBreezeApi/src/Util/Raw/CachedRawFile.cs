/*
 * Serves an IRawFile entirely from a list of frames held in memory: every read method hands back
 * that same list. The header is taken as given, built from the first frame, or read from disk and
 * narrowed to selected bands. The average frame is computed once on demand and cached until
 * CleanUp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw;

/// <summary>
/// Store frames in memory and provides for fast access.
/// </summary>
public class CachedRawFile : IRawFile
{
    public List<RawFrame> Frames { get; }
    public string File { get; }
    
    private RawHeader _header;
    private ZalneTiaHeader _binaryHeader;
    private AverageFrame _averageFrame;

    public CachedRawFile(List<RawFrame> frames, RawHeader header, ZalneTiaHeader binaryHeader = null, string file = null)
    {
        Frames = frames;
        _header = header;
        _binaryHeader = binaryHeader;
        File = file;
    }
    
    public CachedRawFile(List<RawFrame> frames, ZalneTiaHeader binaryHeader = null)
    {
        Frames = frames;
        // The header comes from the first frame plus the list's frame count; an empty list gets a
        // header holding only a zero frame count.
        if (frames.Count > 0) _header = new RawHeader(frames.FirstOrDefault(), new FrameCount(frames.Count));
        else _header = new RawHeader{FrameCount = new FrameCount(0)};
        _binaryHeader = binaryHeader;
    }
    
    /// <summary>
    /// Frames and header both receive the band subset, so the header matches the loaded bands.
    /// </summary>
    public CachedRawFile(string filePath, int[] bands = null) : this(new FrameListFromRaw(filePath, RawHeader.FindByRaw(filePath), bands), FindByRaw(filePath, bands)){
        File = filePath;
    }

            
    private static RawHeader FindByRaw(string filePath, int[] bands = null) {
        var header = RawHeader.FindByRaw(filePath);
        if (bands != null) {
            // The old band names are kept because the RGB band selection is remapped from them to
            // the narrowed names.
            BandNames header1 = header.BandNames;
            header.BandCount = new BandCount(bands.Length);
            header.BandNames = header.BandNames.FromBands(bands);
            header.RgbBands = RgbBands.FromBandNames(header.RgbBands, header1, header.BandNames);
        }
        return header;
    }

    public RawHeader ReadHeader()
    {
        return _header;
    }
            
    public byte[] ReadRawHeader() {
        return _binaryHeader?.CreateHeader();
    }

    public List<RawFrame> ReadFrames()
    {
        return Frames;
    }
    
    public IEnumerable<List<RawFrame>> ReadFramesIterator(int chunks, int[] bands, long frameOffset, bool reuseFrames = true)
    {
        // Chunk, band and offset arguments are ignored: all frames come back as one chunk.
        return [Frames];
    }

    public IEnumerable<RawFrame> ReadSingleFrameIterator(int[] bands = null, long frameOffset = 0, bool reuseFrames = true)
    {
        return Frames;
    }

    public AverageFrame Average()
    {
        return _averageFrame ?? (_averageFrame = new AverageFrame(this));
    }

    public ZalneTiaHeader ZalneTiaHeader { get => _binaryHeader; 
        set => _binaryHeader = value; 
    }

    public void CleanUp()
    {
        // ReadFrames returns this same list, so clearing it also empties lists that callers still
        // hold.
        Frames?.Clear();
        _header = null;
        _binaryHeader = null;
        _averageFrame = null;
    }
}
