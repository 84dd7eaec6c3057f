using System;

namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// Class to be used when reading from a stream, avoid unnecessary copying of buffers and memory allocation.
/// </summary>
/// <remarks>Use extra when writing into the buffer to avoid adding an extra element each time</remarks>
public class DataBuffer
{
    /// <summary>
    /// The extra bytes sit beyond DataSize and allow appending past the expected data without
    /// reallocating.
    /// </summary>
    public DataBuffer(int dataSize, int extra = 0)
    {
        DataSize = dataSize;
        Data = new byte[dataSize + extra];
    }

    public DataBuffer(in byte[] data)
    {
        Data = data;
        // A wrapped array is treated as fully written, so Available starts at 0.
        DataSize = Length = data.Length;
    }

    /// <summary>
    /// The data setter is private, use <see cref="SetData(in byte[])"/> to replace it
    /// </summary>
    public byte[] Data { get; private set; }

    /// <summary>
    /// The starting position of the data - use in conjunction with DataSize
    /// </summary>
    public int DataStart { get; set; }

    /// <summary>
    /// The expected size of the data the buffer contains, DataStart + DataSize is at max Data.Length
    /// </summary>
    public int DataSize { get; init; }

    /// <summary>
    /// The maximum length of the buffer allocated for data, may not be the same as DataSize + DataStart as there is extra bytes for piggyback scenarios
    /// </summary>
    public int MaxLength => Data.Length;

    /// <summary>
    /// Available length in Data bytes not yet written to
    /// </summary>
    public int Available => Data.Length - Length;

    /// <summary>
    /// For each write expected to be the size of the data after written to or multiple write calls
    /// </summary>
    public int Length { get; set; }

    /// <summary>
    /// Where the data expected to end <see cref="DataStart"/> + <see cref="DataSize"/>
    /// </summary>
    public int DataEnd => DataStart + DataSize;

    /// <summary>
    /// If using extra bytes for the buffer, the extra length after the expected data write - use when appending data, the amount of extra bytes expected to be used for another shared length
    /// </summary>
    public int Extra => MaxLength - DataEnd;

    /// <summary>
    /// If data received is larger than the amount to read at one point this is used 
    /// </summary>
    public int FrameLength { get; set; }

    /// <summary>
    /// The amount of data left for the shared frame size - use after starting write into data with <see cref="Append"/>
    /// </summary>
    public int AvailableFrame => FrameLength - Length;

    /// <summary>
    /// Copies data from offset into the internal buffer and updates the length
    /// </summary>
    public void Append(byte[] data, int offset, int length)
    {
        // Writes at Length, not at DataStart. The caller must ensure that length fits within
        // Available.
        Buffer.BlockCopy(data, offset, Data, Length, length);
        Length += length;
    }

    public void SetData(in ReadOnlySpan<byte> data)
    {
        // Copies into the existing array, which must be at least as long as the span. DataSize is
        // left unchanged.
        data.CopyTo(Data);
        Length = data.Length;
        DataStart = 0;
    }

    public void SetData(in byte[] data)
    {
        // Takes the caller's array without copying, so later changes by the caller show through.
        Data = data;
        Length = Data.Length;
        DataStart = 0;
    }

    public DataBuffer Copy(int offset = 0, int length = 0)
    {
        
        // A length of 0 means a whole-buffer clone that keeps the offsets. It does not mean an
        // empty copy.
        if (length == 0)
        {
            var copyData = (byte[])Data.Clone();
            return new DataBuffer(copyData)
            {
                DataStart = DataStart,
                Length = Length,
                DataSize = DataSize
            };
        }

        var newData = new byte[length];
        // The offset is relative to DataStart. For example, with DataStart 4, offset 2 and length
        // 10, bytes 6 to 15 are copied.
        Buffer.BlockCopy(Data, DataStart + offset, newData, 0, length);

        // DataSize is inherited but capped at length, so DataEnd never exceeds MaxLength.
        return new DataBuffer(newData)
        {
            DataStart = 0,
            Length = length,
            DataSize = Math.Min(DataSize, length)
        };
    }

    public void CopyTo(DataBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (buffer.DataSize != DataSize)
        {
            // When the sizes differ, the destination gets a fresh array of exactly DataSize bytes,
            // starting at 0.
            var copyData = new byte[DataSize]; // the span/copyto wont work here unless the index's line up
            Buffer.BlockCopy(Data, DataStart, copyData, 0, DataSize);
            buffer.SetData(copyData);
            return;
        }
        // With equal sizes, the destination's own array is reused and filled at its DataStart. Its
        // Length is not updated.
        Buffer.BlockCopy(Data, DataStart, buffer.Data, buffer.DataStart, DataSize); // use the internal offset when setting the destination, but don't copy everything un-offset (buffer is private but public property)
    }

    public DataBuffer Reset()
    {
        // Data and DataSize are kept, so the array is reused for the next read.
        DataStart = 0;
        Length = 0;
        return this;
    }

    /// <summary>
    /// Returns an integer read through 4 bytes beginning as big endian (most significant byte first)
    /// </summary>
    public int ToIntBigEndian(int pos)
    {
        // For example, bytes 00 00 01 02 give 258. If the first byte is 0x80 or above, the result
        // is negative.
        return (Data[pos] << 24) | (Data[pos + 1] << 16) | (Data[pos + 2] << 8) | Data[pos + 3];
    }

    public void Clear()
    {
        // After this, every member that reads Data throws until SetData(byte[]) assigns a new
        // array.
        Data = null;
    }
}
