/*
 * Holds one sensor line of 8-bit samples in a band-major array: the value for band b and pixel p
 * sits at OrigLine[b * Columns + p], with Rows counting bands. CopyFromBuffer fills it from BSQ
 * data with one block copy or from BIP data by transposing. The indexers, FlipPixels,
 * CopyFromBufferBsq and CopyFrameBlock all read or write that same layout, and values leave the
 * frame as floats from 0 to 255.
 */
using System;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames;

public class ByteFrame : RawFrame {
    public readonly byte[] OrigLine;

    public ByteFrame(BandCount rows, LineWidth lineWidth, BandNames bandNames) : 
        base(rows, lineWidth, bandNames) {
        // Rows * Columns bytes, e.g. 224 bands by 640 pixels gives 143360.
        OrigLine = new byte[rows.Value * lineWidth.Value];
    }

    /// <summary>
    /// Deep copy: the chained constructor allocates a fresh array and the source bytes are copied
    /// into it, so the two frames share no storage.
    /// </summary>
    private ByteFrame(ByteFrame byteFrame) : this(byteFrame.Rows, byteFrame.Columns, byteFrame.BandNames) {
        Buffer.BlockCopy(byteFrame.OrigLine, 0, OrigLine, 0, OrigLine.Length);
    }

    public override DataSize DataType => DataSize.BYTE;

    public override Array OrigArray => OrigLine;

    public override void CopyFromBuffer(PixelLineWithTimestamp pixelLine, Interleave interleave, 
        ByteOrder dataOrder = default) {

        // This runs before the switch, so it happens even for interleaves the switch does not
        // handle.
        PixelLine.CopyFromAndParseTimeStamps(pixelLine);

        var buffer = pixelLine.PixelData;
        // Any other interleave leaves the previous pixel values in place.
        switch (interleave) {
            case Interleave.BSQ:
                Buffer.BlockCopy(buffer.Data, buffer.DataStart, OrigLine, 0, OrigLine.Length);
                break;
            case Interleave.BIP:
                for (var pixel = 0; pixel < Columns.Value; pixel++) {
                    // BIP input keeps all bands of one pixel together; e.g. with 2 bands and 3
                    // pixels, pixel 1 band 0 is read at DataStart + 2 and written to OrigLine[1].
                    var startPix = buffer.DataStart + pixel * Rows.Value;
                    for (var band = 0; band < Rows.Value; band++) {
                        OrigLine[band * Columns.Value + pixel] = buffer.Data[startPix + band];
                    }
                }

                break;
        }
    }

    public override void FlipPixels() {

        // Reverses each band row in place; with 5 columns, pixels 0↔4 and 1↔3 swap and pixel 2
        // stays.
        var centerFlip = Columns.Value / 2;

        var band = 0;
        var beginBand = 0;
        while (band < Rows.Value) {
            var end = beginBand + Columns.Value - 1;
            for (var i = 0; i < centerFlip; i++) {
                (OrigLine[end - i], OrigLine[beginBand + i]) = (OrigLine[beginBand + i], OrigLine[end - i]);
            }

            band++;
            beginBand += Columns.Value;
        }
    }

    /// <summary>
    /// Fills band row w from buffer, starting at index, and returns the position after the last
    /// byte read, so calls can walk a BSQ buffer band after band.
    /// </summary>
    public int CopyFromBufferBsq(byte[] buffer, int w, int index) {

        for (int pixel = 0; pixel < Columns.Value; pixel++) {
            this[w, pixel] = buffer[index++];
        }

        return index;
    }

    public sealed override float this[WavelengthIndex w, PixelIndex p] {
        get => OrigLine[w.Index * Columns.Value + p.Index] & 0xFF;
        // The cast drops the fraction, e.g. 12.7 stores 12.
        set => OrigLine[w.Index * Columns.Value + p.Index] = (byte)value;
    }
    
    public sealed override float this[int i] {
        get => OrigLine[i] & 0xFF;
        set => OrigLine[i] = (byte)value;
    }

    /// <summary>
    /// Gathers toMatrix.Data[i] = OrigLine[blockIndexMap[i]]. All three arrays must be non-empty,
    /// since taking the address of element 0 throws otherwise, and toMatrix.Data must hold at least
    /// blockIndexMap.Length values, because pointer reads are not bounds-checked.
    /// </summary>
    public override unsafe void CopyFrameBlock(FloatMatrix toMatrix, int[] blockIndexMap) {
        fixed (byte* rawArrayPtr = &OrigLine[0])
        fixed (float* refBlockPtr = &toMatrix.Data[0])
            fixed (int* blockIndexMapPtr = &blockIndexMap[0]) {
                var refBlockPtr2 = refBlockPtr;
                var blockIndexMapPtr2 = blockIndexMapPtr;

                for (var i = 0; i < blockIndexMap.Length; ++i, ++refBlockPtr2, ++blockIndexMapPtr2) {
                    *refBlockPtr2 = rawArrayPtr[*blockIndexMapPtr2] & 0xFF;
                }
            }
    }

    /// <summary>
    /// Returns the live array, so writes to the result change the frame.
    /// </summary>
    public override byte[] ToByteArray() {
        return OrigLine;
    }

    public override RawFrame Copy() {
        return new ByteFrame(this);
    }

    public override PixelFirstEnumerable IterateByPixel(PixelIndex begin, PixelIndex end) {
        throw new NotImplementedException();
    }

    public override WavelengthFirstEnumerable IterateByWavelength(WavelengthSelection wavelengthSelection) {
        throw new NotImplementedException();
    }
}
