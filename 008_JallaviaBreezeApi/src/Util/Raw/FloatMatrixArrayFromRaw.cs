/*
 * Loads every frame of a raw file into memory as an array of FloatMatrix, one per frame the header
 * lists. The constructor opens the file at the header offset and picks a FrameBuffer subclass by
 * the header's sample type. Each Read fills that buffer's byte array with one frame and wraps it
 * in a matrix of the matching element type. Matrix rows are bands and columns are pixels of a
 * line, and the header's interleave is passed on to each matrix.
 */
using System;
using System.IO;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Frames.Matrix;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw;

public class FloatMatrixArrayFromRaw
{
    public FloatMatrixArrayFromRaw(string rawFile, string hdrFile) : this(rawFile, new RawHeader(hdrFile))
    {
    }

    public FloatMatrixArrayFromRaw(string rawFile, RawHeader header)
    {
        // Element count of one frame: for example, 224 bands by 640 pixels gives 143360 samples.
        // The byte buffer multiplies this by the DataSize value cast to int.
        var frameSize = header.BandCount.Value * header.LineWidth.Value;
        // Setting Position to HeaderOffset makes the first Read start at frame data. Frames are
        // then read back to back with no gap between them.
        using var channel = new FileStream(rawFile, FileMode.Open, FileAccess.Read) { Position = header.HeaderOffset };
        var frameBuffer = FrameBuffer.GetBuffer(frameSize, header.DataSize, header.BandCount, header.LineWidth, header.Interleave);
        this.Matrix = new FloatMatrix[header.FrameCount.Value];
        for (int i = 0; i < header.FrameCount.Value; i++)
        {
            this.Matrix[i] = frameBuffer.Read(channel);
        }
    }
    public FloatMatrix[] Matrix { get; }

    private abstract class FrameBuffer
    {
        protected readonly BandCount Rows;
        protected readonly LineWidth Columns;
        protected readonly Interleave Interleave;
        protected readonly byte[] ByteBuffer;

        protected FrameBuffer(int frameSize, int dataSize, BandCount rows, LineWidth columns, Interleave interleave)
        {
            this.Rows = rows;
            this.Columns = columns;
            this.Interleave = interleave;
            // Allocated once and refilled by every Read call for each frame in turn.
            this.ByteBuffer = new byte[frameSize * dataSize];
        }

        public virtual FloatMatrix Read(FileStream channel)
        {
            channel.Read(ByteBuffer);
            return WrapBufferIntoFrame();
        }

        public abstract FloatMatrix WrapBufferIntoFrame();

        internal static FrameBuffer GetBuffer(int frameSize, DataSize dataSize, BandCount rows, LineWidth columns, Interleave interleave)
        {
            switch (dataSize)
            {
                case DataSize.Bytes:
                    return new FrameByteBuffer(frameSize, (int)dataSize, rows, columns, interleave);
                case DataSize.Shorts:
                    return new FrameShortBuffer(frameSize, (int)dataSize, rows, columns, interleave);
                case DataSize.Floats:
                    return new FrameFloatBuffer(frameSize, (int)dataSize, rows, columns, interleave);
                case DataSize.Doubles:
                default:
                    // Doubles, and any value not listed, have no buffer class, so construction
                    // ends with this exception.
                    throw new Exception("No such frame buffer: " + dataSize);
            }
        }
    }

    private class FrameByteBuffer : FrameBuffer
    {
        public FrameByteBuffer(int frameSize, int dataSize, BandCount rows, LineWidth columns, Interleave interleave)
            : base(frameSize, dataSize, rows, columns, interleave)
        {
        }

        public override FloatMatrix WrapBufferIntoFrame()
        {
            return new ByteFrameMatrix(Rows, Columns, ByteBuffer, Interleave);
        }
    }

    private class FrameShortBuffer : FrameBuffer
    {
        public FrameShortBuffer(int frameSize, int dataSize, BandCount rows, LineWidth columns, Interleave interleave)
            : base(frameSize, dataSize, rows, columns, interleave)
        {
        }

        public override FloatMatrix WrapBufferIntoFrame()
        {
            return new ShortFrameMatrix(Rows, Columns, ByteBuffer, Interleave);
        }
    }

    private class FrameFloatBuffer : FrameBuffer
    {
        private readonly float[] _fbuffer;

        public FrameFloatBuffer(int frameSize, int dataSize, BandCount rows, LineWidth columns, Interleave interleave)
            : base(frameSize, dataSize, rows, columns, interleave)
        {
            _fbuffer = new float[frameSize];
        }

        public override FloatMatrix WrapBufferIntoFrame()
        {
            // Reinterprets the bytes as floats in the machine's byte order rather than converting
            // values. The same _fbuffer instance is passed to every matrix this buffer creates.
            System.Buffer.BlockCopy(ByteBuffer, 0, _fbuffer, 0, ByteBuffer.Length);
            return new FloatFrameMatrix(Rows, Columns, _fbuffer, Interleave);
        }
    }
}
