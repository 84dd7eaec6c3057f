/*
 * Reads a binary frame stream from a camera over TCP on port 12345 at the given address. The
 * constructor connects at once and parses a 16-byte stream header, whose values fix FrameSize for
 * the frames that follow. ReadFrameToBuffer parses each 8-byte frame header and then fills the
 * caller's buffer with exactly FrameSize bytes. Reconnect closes the connection, runs a caller
 * action while nothing is connected, then reconnects and rereads the header, with _reconnectEvent
 * reset during the swap.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using System.Text;

namespace Jallavia.Hardware.Qtechnology;

public class CameraFrameReader : IDisposable
{
    private readonly string _ipAddress;

    private const string HeaderMarker = "STREAM";
    private const string EndMarker = "END";

    private const int HeaderMarkerLength = 6;
    private const int EndMarkerLength = 3;

    private const byte FrameMarker = 0x46;
    private const byte FrameEndMarker = 0x45;

    private TcpClient? _streamTcpClient;
    private NetworkStream? _tcpStream;
    private BinaryReader? _streamReader;
    private BufferedStream? _bufferedStream;

    /// <summary>
    /// Starts signaled, and only Reconnect resets it; if StartStream throws inside Reconnect, the
    /// event stays reset.
    /// </summary>
    private readonly ManualResetEvent _reconnectEvent;

    /// <summary>
    /// Example: width 640, height 224, depth 1 and 2 bytes per element give 286,720 bytes. It is
    /// recomputed on every connect.
    /// </summary>
    public int FrameSize { get; private set; } // Dynamic buffer size

    public CameraFrameReader(string ipAddress)
    {
        _ipAddress = ipAddress;
        _reconnectEvent = new ManualResetEvent(true);

        StartStream(); // Start the stream
    }

    private void StartStream()
    {
        _streamTcpClient = new TcpClient(_ipAddress, 12345);
        _tcpStream = _streamTcpClient.GetStream();

        _bufferedStream = new BufferedStream(_tcpStream);
        _streamReader = new BinaryReader(_bufferedStream);

        var header = ReadStreamHeader();
        FrameSize = header.Width * header.Height * header.Depth * header.BytesPerElement;
    }

    private void StopStream()
    {
        _streamReader?.Dispose();
        _bufferedStream?.Dispose();
        _tcpStream?.Close(TimeSpan.FromMilliseconds(500));
        _tcpStream?.Dispose();
        _streamTcpClient?.Dispose();

        Thread.Sleep(TimeSpan.FromMilliseconds(150)); // Make sure the resources have been released
    }

    /// <summary>
    /// Reads a 6-byte ASCII marker, three big-endian 16-bit values in the order height, width,
    /// depth, one byte for element size, and a 3-byte ASCII end marker. A short read at end of
    /// stream makes a marker comparison fail and throw InvalidDataException.
    /// </summary>
    private StreamHeader ReadStreamHeader()
    {
        var headerMarker = Encoding.ASCII.GetString(_streamReader!.ReadBytes(HeaderMarkerLength));
        if (headerMarker != HeaderMarker)
            throw new InvalidDataException("Invalid stream header marker");

        var frameHeight = ReadUInt16BigEndian(_streamReader);
        var frameWidth = ReadUInt16BigEndian(_streamReader);
        var frameDepth = ReadUInt16BigEndian(_streamReader);

        var bytesPerElement = _streamReader.ReadByte();

        var endMarker = Encoding.ASCII.GetString(_streamReader.ReadBytes(EndMarkerLength));
        if (endMarker != EndMarker)
            throw new InvalidDataException("Invalid stream header end marker");

        return new StreamHeader
        {
            Width = frameWidth,
            Height = frameHeight,
            Depth = frameDepth,
            BytesPerElement = bytesPerElement
        };
    }

    /// <summary>
    /// The action runs between StopStream and StartStream, so the new header and FrameSize are read
    /// only after the change it makes.
    /// </summary>
    public void Reconnect(Action setWhenNotConnected)
    {
        _reconnectEvent.Reset();
        StopStream();
        setWhenNotConnected();
        StartStream();

        _reconnectEvent.Set();
    }

    /// <summary>
    /// Reads one marker byte, two ignored bytes, a big-endian 32-bit frame number and an end marker
    /// byte, then writes FrameSize bytes to the start of dataBuffer.Data. It returns the frame
    /// number taken from the stream.
    /// </summary>
    public uint ReadFrameToBuffer(in DataBuffer dataBuffer)
    {
        _reconnectEvent.WaitOrThrow(TimeSpan.FromMilliseconds(500), "");

        var frameHeaderMarker = _streamReader!.ReadByte();
        if (frameHeaderMarker != FrameMarker)
            throw new InvalidDataException("Invalid frame header marker");

        ReadFully(_streamReader, stackalloc byte[2]); // Skip 2 unused header bytes

        var frameNumber = ReadUInt32BigEndian(_streamReader);

        var frameHeaderEndMarker = _streamReader.ReadByte();
        if (frameHeaderEndMarker != FrameEndMarker)
            throw new InvalidDataException("Invalid frame header end marker");

        var dest = dataBuffer.Data.AsSpan(0, FrameSize);
        var totalBytesRead = 0;

        // Read can return fewer bytes than requested, so this loops until the frame is complete; a
        // return of 0 means the connection has closed.
        while (totalBytesRead < FrameSize)
        {
            var bytesRead = _streamReader!.Read(dest[totalBytesRead..]);
            if (bytesRead == 0)
                throw new EndOfStreamException($"Unable to read the required {FrameSize} bytes. Only read {totalBytesRead} bytes.");

            totalBytesRead += bytesRead;
        }

        return frameNumber;
    }

    private ushort ReadUInt16BigEndian(BinaryReader reader)
    {
        Span<byte> buffer = stackalloc byte[2];

        ReadFully(reader, buffer);

        return BinaryPrimitives.ReadUInt16BigEndian(buffer);
    }

    private uint ReadUInt32BigEndian(BinaryReader reader)
    {
        Span<byte> buffer = stackalloc byte[4];

        ReadFully(reader, buffer);

        return BinaryPrimitives.ReadUInt32BigEndian(buffer);
    }

    /// <summary>
    /// Fills the whole span or throws, so callers never decode a partly filled field.
    /// </summary>
    private static void ReadFully(BinaryReader reader, Span<byte> buffer)
    {
        var totalBytesRead = 0;
        while (totalBytesRead < buffer.Length)
        {
            var bytesRead = reader.Read(buffer[totalBytesRead..]);
            if (bytesRead == 0)
                throw new EndOfStreamException($"Unable to read the required {buffer.Length} bytes. Only read {totalBytesRead} bytes.");

            totalBytesRead += bytesRead;
        }
    }

    public void Dispose()
    {
        StopStream();
    }

    private class StreamHeader
    {
        public int Width { get; init; }
        public int Height { get; init; }
        public int Depth { get; init; }
        public int BytesPerElement { get; init; }
    }
}
