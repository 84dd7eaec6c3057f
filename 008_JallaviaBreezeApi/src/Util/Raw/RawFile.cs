/*
 * Wraps a raw file path and lazily reads and caches its header, frame list, average frame and
 * optional binary header; the header, folder and name paths are derived from the file path.
 * CleanUp drops the caches so the next access reads from disk again.
 */
using System.IO;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw;

public class RawFile : IRawFile
{
    private readonly string _rawFile;
    private List<RawFrame>? _frames;
    private RawHeader? _header;
    private ZalneTiaHeader? _zalneTiaHeader;
    private AverageFrame? _averageFrame;

    public RawFile(string rawFile)
    {
        _rawFile = rawFile;
    }

    /// <summary>
    /// Cached after the first read, so later changes on disk are not seen until CleanUp.
    /// </summary>
    public RawHeader ReadHeader()
    {
        return _header ??= RawHeader.FindByRaw(File);
    }

    public List<RawFrame> ReadFrames()
    {
        return _frames ??= new FrameListFromRaw(File, ReadHeader());
    }

    public byte[] ReadRawHeader()
    {
        return FrameListFromRaw.ReadRawHeader(File, ReadHeader());
    }

    public string File => _rawFile;

    public string HeaderFile => RawHeader.FindHeaderFileByRaw(File);

    public string Folder => Path.GetDirectoryName(File)!;

    public string FileName => Path.GetFileNameWithoutExtension(File);

    public string Ext => Path.GetExtension(File).TrimStart('.');

    /// <summary>
    /// Checks the disk on every call rather than caching the result.
    /// </summary>
    public bool Exists => System.IO.File.Exists(_rawFile);

    public IEnumerable<List<RawFrame>> ReadFramesIterator(int chunks = 1, int[]? bands = null,
        long frameOffset = 0,
        bool reuseFrames = true)
    {
        return FrameIterator.ReadFramesIterator(File, ReadHeader(), chunks, bands, frameOffset, reuseFrames);
    }


    public IEnumerable<RawFrame> ReadSingleFrameIterator(
        int[]? bands = null, long frameOffset = 0, bool reuseFrames = true)
    {
        return FrameIterator.ReadSingleFramesIterator(File, ReadHeader(), bands, frameOffset, reuseFrames);
    }

    public AverageFrame Average()
    {
        // Built from this file on first use unless SetAverageFrame supplied one.
        return _averageFrame ??= new AverageFrame(this);
    }

    public void SetAverageFrame(AverageFrame averageFrame)
    {
        _averageFrame = averageFrame;
    }

    public void CleanUp()
    {
        // The list is cleared before it is dropped, so callers still holding it see it empty.
        if (_frames != null)
        {
            _frames.Clear();
            _frames = null;
        }

        _header = null;
        _zalneTiaHeader = null;
        _averageFrame = null;
    }

    public RtWorkflow.ReferenceConvertTo GetDataFormat()
    {
        return ReadHeader().DataFormat(ZalneTiaHeader);
    }

    public IRawFile.ImageOption GetImageOption()
    {
        var description = ReadHeader().GetDescriptionData();

        return description.ImageOption;
    }

    public ZalneTiaHeader? ZalneTiaHeader
    {
        get
        {
            if (_zalneTiaHeader != null)
            {
                return _zalneTiaHeader;
            }

            // The binary header is read only when the header offset is positive; a failure is
            // swallowed and yields null without caching, so the next access tries again.
            if (ReadHeader().HeaderOffset > 0)
            {
                try
                {
                    return _zalneTiaHeader = new ZalneTiaHeader(File);
                }
                catch
                {
                    // ignore
                }
            }

            return null;
        }
        set { _zalneTiaHeader = value; }
    }

    public BadPixels GetBadPixels()
    {
        var zalneTiaHeader = ZalneTiaHeader;
        if (zalneTiaHeader != null)
        {
            // Bad pixel handling is switched on only when the image option is RAW and the binary
            // header's data format is "raw"; without a binary header, an empty list with it
            // switched off is returned.
            return new BadPixels(zalneTiaHeader.BadPixelMap,
                GetImageOption().Equals(IRawFile.ImageOption.RAW) &&
                zalneTiaHeader.DataFormat().Equals("raw"));
        }

        return new BadPixels(new List<ZalneTiaHelper.BadPixel>(), false);
    }

    public bool IsMeasurement()
    {
        return MeasurementHelper.IsMeasurement(File);
    }
}
