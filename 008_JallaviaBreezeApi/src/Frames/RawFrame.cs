/*
 * Adds storage-level behaviour to frames: a primitive array (OrigArray) whose element size in
 * bytes is (int)DataType, plus the camera line and timestamp it came from. Most operations work on
 * raw bytes with Buffer.BlockCopy, which is how frames are serialized, written to files, flipped
 * and joined, either side by side row by row (MergeParallel) or stacked one after another
 * (CombineIntoFrame). Subclasses supply the array, the buffer parsing, pixel flipping and copying.
 * Frames can be handed back to a reuse queue so a pipeline can recycle them.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Frames
{
    public abstract class RawFrame :
        RowMajorFrame
    {
        /// <summary>
        /// Each frame gets its own line object built with -1; CopyFromBuffer fills it in place from
        /// the camera line.
        /// </summary>
        public PixelLineWithTimestamp PixelLine { get; set; } = new(-1);

        protected RawFrame(BandCount rows, LineWidth frameColumns, BandNames bandNames) : base(rows, frameColumns,
            bandNames)
        {
        }

        public long UtcTicks => PixelLine.InTime;
        public long FrameNumber => PixelLine.FrameNumber;

        public int MultiCameraImageWidth { get; set; }

        /// <summary>
        /// Formats UtcTicks as a UTC DateTime in round-trip ("O") form; ticks outside DateTime's
        /// range make the DateTime constructor throw.
        /// </summary>
        public override string ToString() => base.ToString() + $", {new DateTime(UtcTicks, DateTimeKind.Utc):O}";

        public RtConcurrentQueue<RawFrame> ReuseQueue { get; set; }

        // Call if Reuse on SynchronizedParallelRtDataHandler is used to recycle these frames into the deeper sections of the pipeline
        public void Reuse()
        {
            // Does nothing when no queue is attached.
            ReuseQueue?.Add(this);
        }

        public virtual byte[] ToByteArray()
        {
            // Byte size is element count times (int)DataType, so the whole array is copied.
            var allData = new byte[OrigArray.Length * (int)DataType];
            Buffer.BlockCopy(OrigArray, 0, allData, 0, allData.Length);
            return allData;
        }

        public abstract void CopyFrameBlock(FloatMatrix toMatrix, int[] blockIndexMap);

        public abstract void CopyFromBuffer(PixelLineWithTimestamp pixelLine, Interleave interleave,
            ByteOrder dataOrder);

        public abstract void FlipPixels();

        public abstract RawFrame Copy();

        public enum CombinationStrategy
        {
            ScaleUp,
            ScaleDown
        }

        public abstract Array OrigArray { get; }

        /// <summary>
        /// Get frame as base64 string.
        /// The string format is:
        /// DataType:Rows:Columns:BandName1;BandName2;BandName3;:Count:base64data    for each frame
        /// </summary>
        /// <param name="frames">The frames</param>
        /// <returns></returns>
        public static string ToBase64(List<RawFrame> frames)
        {
            var sb = new StringBuilder();
            // The header comes from the first frame only, so all frames are expected to share its
            // type, shape and names; the base64 blocks follow with no separator, and an empty list
            // yields an empty string.
            if (frames.Count > 0)
            {
                var frame = frames[0];
                sb.Append((int)frame.DataType);
                sb.Append(':');
                sb.Append(frame.Rows.Value);
                sb.Append(':');
                sb.Append(frame.Columns.Value);
                sb.Append(':');
                foreach (var b in frame.BandNames)
                {
                    sb.Append(b);
                    sb.Append(';');
                }

                sb.Append(':');
                sb.Append(frames.Count);
                sb.Append(':');
                foreach (var f in frames)
                {
                    sb.Append(Convert.ToBase64String(f.ToByteArray()));
                }
            }

            return sb.ToString();
        }


        /*
         * Performs parallel data merging between camera frames.
         * Requires that each frame has its own position in the actual wavelength spectrum. (i.e. row)
         */
        public void MergeParallel(in RawFrame[] frames, in byte[] destinationArray, int destinationRows)
        {
            // (int)DataType is bytes per value, so every offset here is a byte offset.
            var bytesPerValue = (int)DataType;
            var totalColumnCount = Columns.Value + frames.Sum(f => f.Columns.Value);

            /*
             * Perform as a single threaded loop for each row.
             */
            for (int row = 0; row < destinationRows; row++)
            {
                // Each destination row holds this frame's row followed by each frame's row; with
                // 4-byte values, this frame at 4 columns and one other at 2, row r starts at r*24,
                // this frame fills 16 bytes and the other the next 8. Row r of every frame is
                // read, so destinationRows must not exceed any frame's Rows.
                var bufferStartOffset = row * bytesPerValue * totalColumnCount;

                // Copies the data from the camera
                WriteToBufferInRowMajorFormat(destinationArray, row * Columns.Value * bytesPerValue, bufferStartOffset,
                    Columns.Value * bytesPerValue);


                var currentDestinationOffset = Columns.Value * bytesPerValue;
                for (var i = 0; i < frames.Length; i++)
                {
                    var serverHandledFrame = frames[i];
                    var frameRowByteCount = serverHandledFrame.Columns.Value * bytesPerValue;
                    serverHandledFrame.WriteToBufferInRowMajorFormat(destinationArray, row * frameRowByteCount,
                        bufferStartOffset + currentDestinationOffset, frameRowByteCount);
                    currentDestinationOffset += frameRowByteCount;
                }
            }
        }

        public virtual void CombineIntoFrame(in RawFrame[] frames, in byte[] destinationArray,
            int destinationColumns, CombinationStrategy strategy)
        {
            // Stacking needs equal widths; any other width throws here, while FloatFrame catches
            // that case first and resamples.
            if (frames.Any(f =>
            {
                return f.Columns.Value != Columns.Value;
            }))
            {
                throw new NotImplementedException("Different widths of frame columns");
            }

            // This frame's bytes go first at offset 0, and each following frame is appended whole,
            // sized by its own DataType; two float frames of 3 bands by 4 pixels take 48 bytes
            // each, the second starting at 48.
            var destinationOffset = Rows.Value * Columns.Value * (int)DataType;
            WriteToBufferInRowMajorFormat(destinationArray, 0, 0, destinationOffset);

            foreach (var frame in frames)
            {
                var bytesToCopy = frame.Columns.Value * frame.Rows.Value * (int)frame.DataType;
                frame.WriteToBufferInRowMajorFormat(destinationArray, 0, destinationOffset, bytesToCopy);
                destinationOffset += bytesToCopy;
            }
        }

        public virtual void
            ScaleFrameData(in byte[] destinationArray, CombinationStrategy strategy,
                int destinationArrayOffset) => throw new NotImplementedException();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void WriteToBufferInRowMajorFormat(Array dst, int srcOffset, int dstOffset, int count)
        {
            // Offsets and count are bytes, not elements; Buffer.BlockCopy needs arrays of
            // primitive types.
            Buffer.BlockCopy(OrigArray, srcOffset, dst, dstOffset, count);
        }

        /**
         * Flip the wave length spectrum (vertically)
         */
        public void FlipBands()
        {
            // Swaps band rows from the outside in; with 5 bands rows 0↔4 and 1↔3 swap and row 2
            // stays.
            var half = Rows.Value / 2;
            var rowCount = Columns.Value * (int)DataType;
            var arrayPool = ArrayPool<byte>.Shared;
            // The rented array may be longer than rowCount; only its first rowCount bytes are
            // used, and it goes back to the shared pool afterwards.
            var temp = arrayPool.Rent(rowCount);
            var array = OrigArray;
            for (var i = 0; i < half; ++i)
            {
                var upperIndex = i * rowCount;
                var lowerIndex = (Rows.Value - 1 - i) * rowCount;
                Buffer.BlockCopy(array, upperIndex, temp, 0, rowCount);
                Buffer.BlockCopy(array, lowerIndex, array, upperIndex, rowCount);
                Buffer.BlockCopy(temp, 0, array, lowerIndex, rowCount);
            }

            arrayPool.Return(temp, false);
        }

        public void Save(string folder, string name)
        {
            // Writes this single frame with its band names and RGB bands through the raw file
            // writer.
            RawFileWriter.WriteFramesAndHeader(folder, name,
                new List<RawFrame>(new[] { this }),
                BandNames,
                RgbBands);
        }

        public static (double first, double min, double max, double mean) InspectArray(Array array)
        {
            // GetValue(0) throws on an empty array, so at least one element is needed; first also
            // seeds min and max.
            var first = Convert.ToDouble(array.GetValue(0));
            var min = first;
            var max = first;

            double sum = 0;

            foreach (var value in array)
            {
                var doubleValue = Convert.ToDouble(value);
                min = Math.Min(min, doubleValue);
                max = Math.Max(max, doubleValue);
                sum += doubleValue;
            }

            // Mean is the sum over all elements divided by Length, each element converted to
            // double first.
            var mean = sum / array.Length;

            return (first, min, max, mean);
        }
    }
}
