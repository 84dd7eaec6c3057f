using Jallavia.Breeze.Api.Frames;

namespace Jallavia.Breeze.Api.Util.Raw;

/// <summary>
/// Represents a list of frames from a raw file.
/// </summary>
public class FrameListFromRaw : List<RawFrame>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FrameListFromRaw"/> class.
    /// </summary>
    /// <param name="rawFile">The path to the raw file.</param>
    /// <param name="header">The header of the raw file.</param>
    /// <param name="bands">The bands to read from the raw file.</param>
    public FrameListFromRaw(string rawFile, RawHeader header, int[]? bands = null) 
        : base(ReadFramesFromFile(rawFile, header, bands))
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FrameListFromRaw"/> class.
    /// </summary>
    /// <param name="rawFile">The path to the raw file.</param>
    public FrameListFromRaw(string rawFile) : this(rawFile, RawHeader.FindByRaw(rawFile))
    {
        
    }

    /// <summary>
    /// Reads frames from a raw file.
    /// </summary>
    /// <param name="rawFile">The path to the raw file.</param>
    /// <param name="header">The header of the raw file.</param>
    /// <param name="bands">The bands to read from the raw file.</param>
    /// <returns>A list of RawFrames read from the file.</returns>
    private static List<RawFrame> ReadFramesFromFile(string rawFile, RawHeader header, int[]? bands = null)
    {
        var allFrames = new List<RawFrame>();
        
        // Every frame must stay valid after the next read, so reuse is turned off here and each
        // frame gets its own buffer.
        foreach (var chunk in FrameIterator.ReadFramesIterator(rawFile, header, bands: bands, reuseFrame: false,
                     pixelStart: 0))
        {
            allFrames.AddRange(chunk);
        }

        return allFrames;
    }
    
    /// <summary>
    /// Reads the raw header from the specified raw file.
    /// </summary>
    /// <param name="rawFile">The path to the raw file.</param>
    /// <param name="header">The header object describing the raw file.</param>
    /// <returns>A byte array containing the raw header data.</returns>
    public static byte[] ReadRawHeader(string rawFile, RawHeader header)
    {
        // The header offset counts the bytes before the first frame; it is cast to int, so offsets
        // of 2 GB or more are not supported.
        var headerSizeInBytes = (int) header.HeaderOffset;
        var headerBytes = new byte[headerSizeInBytes];

        // A zero offset returns an empty array without opening the file.
        if (headerSizeInBytes > 0)
        {
            using var fileStream = new FileStream(rawFile, FileMode.Open, FileAccess.Read);
            int remainingBytesToRead = headerSizeInBytes;
            int offset = 0;

            // Stream.Read may return fewer bytes than requested, so the loop repeats until the
            // header is full or the file ends.
            while (remainingBytesToRead > 0)
            {
                var bytesRead = fileStream.Read(headerBytes, offset, remainingBytesToRead);
                if (bytesRead == 0)
                {
                    throw new IOException("Reached the end of the file before the header was fully read");
                }

                offset += bytesRead;
                remainingBytesToRead -= bytesRead;
            }
        }

        return headerBytes;
    }
}
