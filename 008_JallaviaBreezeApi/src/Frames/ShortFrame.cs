/*
 * Holds one frame of 16-bit unsigned samples as a flat band-major ushort array, where element band
 * × columns + pixel is one reading. It fills itself from camera pixel lines in BSQ, BIL or BIP
 * layout and either byte order. It exposes elements as floats through indexers, mirrors pixels in
 * place, and gathers elements into matrices through an index map. For multi-camera output it
 * writes its own rows and those of sibling frames into one byte array, resampling each row to a
 * shared image width through a reusable per-frame buffer.
 */
using Jallavia.Breeze.Api.Frames.Matrix;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames;

public class ShortFrame : RawFrame
{
    public ShortFrame(BandCount rows, LineWidth lineWidth, BandNames bandNames, int multiCameraImageWidth = 0)
        : base(rows, lineWidth, bandNames)
    {
        // Band-major storage: with 3 bands and 4 pixels, band 1 pixel 2 is element 6.
        OrigLine = new ushort[rows.Value * lineWidth.Value];
        MultiCameraImageWidth = multiCameraImageWidth;
        // The resampling buffer exists only when a multi-camera width is set; ScaleFrameData
        // writes into it when a row is rescaled.
        if (MultiCameraImageWidth != 0)
        {
            _multiCameraBuffer = new ushort[rows.Value * MultiCameraImageWidth];
        }
    }

    private ShortFrame(ShortFrame rows) : this(rows.Rows, rows.Columns, rows.BandNames, rows.MultiCameraImageWidth)
    {
        // BlockCopy counts bytes, hence the array length times sizeof(ushort).
        Buffer.BlockCopy(rows.OrigLine, 0, OrigLine, 0, rows.OrigLine.Length * sizeof(ushort));
    }

    public readonly ushort[] OrigLine;

    private readonly ushort[] _multiCameraBuffer;

    public override DataSize DataType => DataSize.Short;

    public override Array OrigArray => OrigLine;

    public override void CopyFromBuffer(PixelLineWithTimestamp pixelLine, Interleave interleave, ByteOrder dataOrder)
    {
        // Timestamps and line data are copied before the pixel data is decoded.
        PixelLine.CopyFromAndParseTimeStamps(pixelLine);
        DataBuffer buffer = pixelLine.PixelData;
        byte[] bytes = buffer.Data;
        int dataSize = buffer.DataSize;

        switch (interleave)
        {
            case Interleave.BSQ:
                if (dataOrder == ByteOrder.LittleEndian)
                {
                    // Little-endian BSQ matches the in-memory ushort layout on little-endian
                    // hosts, so bytes are copied directly; like the big-endian loop below, it
                    // reads from DataStart.
                    Buffer.BlockCopy(bytes, buffer.DataStart, OrigLine, 0, OrigLine.Length * 2);
                    return;
                }

                // Big-endian BSQ puts the high byte first, so bytes 0x12, 0x34 give 0x1234;
                // dataSize bytes fill dataSize / 2 elements.
                for (int i = 0, j = 0; i < dataSize; i += 2, j++)
                {
                    OrigLine[j] = (ushort)((bytes[buffer.DataStart + i] << 8) | bytes[buffer.DataStart + i + 1]);
                }

                break;

            case Interleave.BIL:
            case Interleave.BIP:
                for (int i = 0; i < Columns.Value; i++)
                {
                    // BIL and BIP input is pixel-major (all bands of pixel i together); this
                    // transposes it into band-major OrigLine.
                    int index = i * Rows.Value;
                    for (int j = 0; j < Rows.Value; j++)
                    {
                        int index2 = buffer.DataStart + 2 * (index + j);
                        OrigLine[j * Columns.Value + i] = dataOrder == ByteOrder.LittleEndian
                            ? (ushort)((bytes[index2 + 1] << 8) | bytes[index2])
                            : (ushort)((bytes[index2] << 8) | bytes[index2 + 1]);
                    }
                }

                break;
        }

    }

    /// <summary>
    /// Decodes band w from little-endian byte pairs starting at index and returns the index just
    /// past the last byte read. This lets bands be read back to back: with 4 columns, index 0
    /// returns 8.
    /// </summary>
    public int CopyFromBufferBsq(byte[] buffer, int w, int index)
    {
        int line = w * Columns.Value;
        for (int i = 0; i < Columns.Value; i++)
        {
            OrigLine[line + i] = (ushort)((buffer[index + 1] << 8) | (0xff & buffer[index]));
            index += 2;
        }

        return index;
    }

    public override void FlipPixels()
    {
        int cols = Columns.Value;
        // Only the first half of each band is walked: with 5 columns, pixels 0↔4 and 1↔3 swap and
        // pixel 2 stays in place.
        int halfCols = cols / 2;
        int rows = Rows.Value;
        for (int row = 0, offset = 0; row < rows; row++)
        {
            int offsetEnd = offset + cols - 1;
            for (int col = 0; col < halfCols; col++)
            {
                int i = offsetEnd - col;
                int j = offset + col;
                //Swap elements in array
                (OrigLine[i], OrigLine[j]) = (OrigLine[j], OrigLine[i]);
            }

            offset += cols;
        }
    }

    public override sealed float this[WavelengthIndex w, PixelIndex p]
    {
        get => OrigLine[w.Index * Columns.Value + p.Index];
        // Setters cast to ushort, so fractional parts are dropped.
        set => OrigLine[w.Index * Columns.Value + p.Index] = (ushort)value;
    }

    public override sealed float this[int i]
    {
        get => OrigLine[i];
        set => OrigLine[i] = (ushort)value;
    }

    public override sealed unsafe void CopyFrameBlock(FloatMatrix toMatrix, int[] blockIndexMap)
    {
        // Pinning keeps the arrays from moving while raw pointers are in use; taking element 0
        // requires each array to be non-empty.
        fixed (ushort* fromPtr = &OrigLine[0])
        {
            fixed (float* toPtr = &toMatrix.Data[0])
            {
                fixed (int* indexPtr = &blockIndexMap[0])
                {
                    float* toPtrLocal = toPtr;
                    int* indexPtrLoc = indexPtr;
                    // Gathers elements: output element k is OrigLine[blockIndexMap[k]], so
                    // toMatrix.Data needs at least as many elements as the map.
                    for (int i = 0; i < blockIndexMap.Length; i++)
                    {
                        *toPtrLocal = fromPtr[*indexPtrLoc];
                        ++toPtrLocal;
                        ++indexPtrLoc;
                    }
                }
            }
        }
    }

    public override void CombineIntoFrame(in RawFrame[] frames, in byte[] destinationArray, int destinationColumns, CombinationStrategy strategy)
    {
        //If source size is exactly the destination frame size, we don't need Fill in the data to a buffer by Row and Column
        //eg canvas 320 x 512 => source frame is 320 x 512
        if (frames.All(f => f.Columns.Value == this.Columns.Value))
        {
            int offset = OrigLine.Length * sizeof(ushort); /* 320 * 512 * sizeof(ushort) */
            this.WriteToBufferInRowMajorFormat(destinationArray, 0, 0, offset);
            // Each sibling frame is appended right after the previous one. Its byte length is
            // taken as columns × rows × the integer value of its DataType.
            foreach (var frame in frames)
            {
                //Append rest of the data
                int sizeOfFrameArray = frame.Columns.Value * frame.Rows.Value * (int)frame.DataType; /* 320 * 512 * sizeof(ushort) */
                frame.WriteToBufferInRowMajorFormat(destinationArray, 0, offset, sizeOfFrameArray);
                offset += sizeOfFrameArray;
            }

            return;
        }

        //If source size != destination frame size, then we will need to stretch the data per row.
        //eg canvas 320 x {512,1024,2048,4096} => source frame is 320 x {512, ..}, {512, ..}, {320,512,..}
        if (frames is ShortFrame[] shorts)
        {
            ScaleMerge(shorts, destinationArray, strategy);
        }
        else
        {
            // Cast throws InvalidCastException if any frame is not a ShortFrame.
            var shortFrames = frames.Cast<ShortFrame>().ToArray();
            ScaleMerge(shortFrames, destinationArray, strategy);
        }
    }

    private void ScaleMerge(in ShortFrame[] frames, in byte[] destinationArray, CombinationStrategy combinationStrategy)
    {
        // This frame's rows go first at offset 0, and each sibling follows at a stride based on
        // this frame's MultiCameraImageWidth. With 320 rows at width 512, each slot is 327,680
        // bytes.
        ScaleFrameData(destinationArray, combinationStrategy, 0);
        int offset = Rows.Value * 2 /* sizeof(ushort) */ * MultiCameraImageWidth; /* 320 rows * 512 width */
        foreach (var frame in frames)
        {
            frame.ScaleFrameData(destinationArray, combinationStrategy, offset /* 320 rows * 512 width */);
            offset += frame.Rows.Value * 2 /* sizeof(ushort) */ * MultiCameraImageWidth;  /* 320 rows * {512,1024,2048,4096} width */
        }
    }

    public override void ScaleFrameData(in byte[] destinationArray, CombinationStrategy strategy, int destinationArrayOffset)
    {
        int offset = MultiCameraImageWidth * 2 /* sizeof(ushort) */; //Step per row

        //Avoid touching the readonly properties
        float originalColumnsF = Columns.Value;
        float newColumnsF = MultiCameraImageWidth;
        // Gives source columns per output column. 1024 columns at width 512 gives 2, reading every
        // second pixel; 256 columns at 512 gives 0.5, repeating each pixel twice.
        float factor = originalColumnsF / newColumnsF;

        // Nearly equal widths are treated as equal, so float rounding doesn't force the resampling
        // path.
        bool isUnitScale = Math.Abs(factor - 1) < 0.0001;
        int maxIndex = OrigLine.Length - 1;

        for (var row = 0; row < Rows.Value; row++)
        {
            // Unit scale copies each row as-is. Here the columns equal the target width, so row ×
            // offset is also the row's byte start in OrigLine.
            if (isUnitScale)
            {
                //We are writing each row of the partial frame into the final image to make: Columns x {512,1024,2048,4096}
                Buffer.BlockCopy(OrigLine, row * offset, destinationArray, (row * offset) + destinationArrayOffset, offset);
            }
            else
            {
                // col counts output samples for this row, and the buffer is refilled from index 0
                // for every row.
                int col = 0;
                for (float i = 0; i < Columns.Value; i += factor)
                {
                    int origLineIndex = (row * Columns.Value) + (int)i;
                    // ScaleDown averages each picked pixel with its right neighbour, so 100 and
                    // 103 give 101. The bound check stops the last element from reading past the
                    // array.
                    if (strategy == CombinationStrategy.ScaleDown && origLineIndex < maxIndex)
                    {
                        _multiCameraBuffer[col++] = (ushort)((OrigLine[origLineIndex] + OrigLine[origLineIndex + 1]) * 0.5);
                    }
                    else
                    {
                        _multiCameraBuffer[col++] = OrigLine[origLineIndex];
                    }
                }

                //We are writing each row of the partial frame into the final image to make: Columns x {512,1024,2048,4096}
                Buffer.BlockCopy(_multiCameraBuffer, 0, destinationArray, (row * offset) + destinationArrayOffset, offset);
            }
        }
    }

    public override RawFrame Copy()
    {
        return new ShortFrame(this);
    }

    public override PixelFirstEnumerable IterateByPixel(PixelIndex begin, PixelIndex end)
    {
        throw new NotImplementedException();
    }

    public override WavelengthFirstEnumerable IterateByWavelength(WavelengthSelection wavelengthSelection)
    {
        throw new NotImplementedException();
    }
}
