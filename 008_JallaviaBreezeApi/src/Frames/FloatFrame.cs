/*
 * Holds one frame as a flat float array laid out band by band: row w (a wavelength band) and
 * column p (a pixel) live at w*Columns + p, and every indexer, copy and flip uses that layout.
 * Camera data enters through CopyFromBuffer, which byte-swaps big-endian input and then copies or
 * transposes it according to the interleave, using the overridable CopyDataFromBufferIntoLine.
 * Frames from several cameras are combined into one byte array either by plain concatenation or,
 * when widths differ, by resampling each row to MultiCameraImageWidth in a reusable scratch
 * buffer. Factory methods build frames from plain arrays, matrices and other frames.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames
{
    public class FloatFrame :
        RawFrame
    {
        /// <summary>
        /// Backing store of Rows*Columns floats in band-major order; OrigArray exposes it to the
        /// byte-level helpers in RawFrame.
        /// </summary>
        public readonly float[] OrigLine;
        /// <summary>
        /// Scratch row for ScaleFrameData, allocated only when a multi-camera width is given; each
        /// row is resampled into its start and then copied out.
        /// </summary>
        private readonly float[] _multiCameraBuffer;

        public FloatFrame(BandCount rows, LineWidth lineWidth, BandNames bandNames, int multiCameraImageWidth = 0)
            : base(rows, lineWidth, bandNames)
        {
            OrigLine = new float[rows.Value * lineWidth.Value];
            MultiCameraImageWidth = multiCameraImageWidth;
            // With a width of 0 no scratch buffer exists, so the resampling path of ScaleFrameData
            // needs a non-zero width.
            if (MultiCameraImageWidth != 0)
                _multiCameraBuffer = new float[rows.Value * MultiCameraImageWidth];
        }

        public FloatFrame(int rows, int columns) :
            this(new BandCount(rows), new LineWidth(columns), BandNames.FromIndex(rows))
        {
        }

        /// <summary>
        /// Builds a frame holding only the bands listed in incIdxArray, in that order, with
        /// matching band names; for example [5, 2] gives row 0 = source band 5 and row 1 = source
        /// band 2.
        /// </summary>
        public FloatFrame(FloatFrame frame, int[] incIdxArray) : this(
            new BandCount(incIdxArray.Length),
            frame.Columns,
            frame.BandNames.FromBands(incIdxArray))
        {
            for (var w = 0; w < Columns.Value; w++)
            {
                for (var i = 0; i < incIdxArray.Length; i++)
                    this[i, w] = frame[incIdxArray[i], w];
            }
        }

        /// <summary>
        /// Used by Copy(); the sample data is duplicated byte for byte, while PixelLine and
        /// ReuseQueue keep this new frame's defaults rather than the source's.
        /// </summary>
        private FloatFrame(FloatFrame floatFrame) :
            this(floatFrame.Rows, floatFrame.Columns, floatFrame.BandNames, floatFrame.MultiCameraImageWidth)
        {
            Buffer.BlockCopy(floatFrame.OrigLine, 0, OrigLine, 0, OrigLine.Length * sizeof(float));
        }

        public override DataSize DataType => DataSize.Single;
        public override Array OrigArray => OrigLine;

        public override void CopyFromBuffer(PixelLineWithTimestamp pixelLine, Interleave interleave,
            ByteOrder dataOrder = ByteOrder.LittleEndian)
        {
            PixelLine.CopyFromAndParseTimeStamps(pixelLine);
            var data = pixelLine.PixelData;

            var i = 0;
            // Byte swapping happens in place on the caller's buffer, four bytes at a time, before
            // any copy.
            if (dataOrder == ByteOrder.BigEndian)
                Reverse(data.Data, data.DataStart, data.DataSize);

            switch (interleave)
            {
                // Bil and Bsq data are copied straight into OrigLine, so they are taken to be in
                // band-major order already.
                case Interleave.Bil:
                case Interleave.Bsq:
                    CopyDataFromBufferIntoLine(data, OrigLine);
                    break;
                // Bip data is pixel-major (all bands of pixel 0, then pixel 1, ...), so it is
                // copied into a temporary array and transposed; with 2 bands and 3 pixels,
                // temporary index 3 is pixel 1, band 1 and goes to OrigLine[1*3 + 1] = 4.
                case Interleave.Bip:
                    var origLine = new float[Rows.Value * Columns.Value];
                    CopyDataFromBufferIntoLine(data, origLine);
                    for (var w = 0; w < Columns.Value; w++)
                    {
                        for (var updw = 0; updw < Rows.Value; updw++)
                            this[updw, w] = origLine[i++];
                    }

                    break;
            }
        }

        /// <summary>
        /// Copies DataSize bytes of raw floats; DoubleFrame overrides this to convert from doubles.
        /// </summary>
        protected virtual void CopyDataFromBufferIntoLine(DataBuffer buffer, float[] line) =>
            Buffer.BlockCopy(buffer.Data, buffer.DataStart, line, 0, buffer.DataSize);

        /// <summary>
        /// Mirrors every band row left to right; halfWidth rounds down, so with 5 columns the pairs
        /// 0↔4 and 1↔3 swap and column 2 stays.
        /// </summary>
        public override void FlipPixels()
        {
            var halfWidth = Columns.Value / 2;

            var rowStartIndex = 0;

            for (var i = 0; i < Rows.Value; i++)
            {
                var rowEndIndex = rowStartIndex + Columns.Value - 1;
                for (var x = 0; x < halfWidth; x++)
                {
                    (OrigLine[rowEndIndex - x], OrigLine[rowStartIndex + x]) =
                        (OrigLine[rowStartIndex + x], OrigLine[rowEndIndex - x]);
                }

                rowStartIndex += Columns.Value;
            }
        }

        /// <summary>
        /// Fills band row w across all columns from buffer starting at index; the advanced index is
        /// not returned to the caller.
        /// </summary>
        public void CopyFromBufferBsq(float[] buffer, int w, int index)
        {
            for (var updw = 0; updw < Columns.Value; updw++)
                this[w, updw] = buffer[index++];
        }


        /// <summary>
        /// Index into Frame as [Wavelength, Pixel]
        /// </summary>
        /// <param name="w">Wavelength</param>
        /// <param name="p">Pixel</param>
        public sealed override float this[WavelengthIndex w, PixelIndex p]
        {
            // Plain ints convert implicitly to both index types, so this[2, 7] reads
            // OrigLine[2*Columns + 7]; only the array's own bounds are checked.
            get => OrigLine[w.Index * Columns.Value + p.Index];
            set => OrigLine[w.Index * Columns.Value + p.Index] = value;
        }

        /// <summary>
        /// Index into Frame as [Wavelength * Columns + Pixel]
        /// </summary>
        /// <param name="i">Index into frame space</param>
        public sealed override float this[int i]
        {
            get => OrigLine[i];
            set => OrigLine[i] = value;
        }

        [SuppressMessage("MicrosoftCodeAnalysisCorrectness", "RS0030:Do not use banned APIs", Justification = "<Pending>")]
        public override void CopyFrameBlock(FloatMatrix toMatrix, int[] blockIndexMap)
        {
            // Gathers the frame values named by blockIndexMap into the matrix data, one value per
            // map entry.
            Copy(OrigLine, toMatrix.Data, blockIndexMap);
        }

        // Fast space version of a methods that only copies values into the new datastructure at positions that was featured in the index array
        public static unsafe void Copy(float[] from, float[] to, int[] index)
        {
            // Pins all three arrays and writes to[i] = from[index[i]] for each i; to must hold at
            // least index.Length values, and taking &x[0] of an empty array throws
            // IndexOutOfRangeException.
            fixed (float* pFrom = &from[0], pTo = &to[0])
            {
                fixed (int* pIndex = &index[0])
                {
                    var to2 = pTo;
                    var index2 = pIndex;
                    for (var i = 0; i < index.Length; i++)
                        *(to2++) = pFrom[*(index2++)];
                }
            }
        }

        /// <summary>
        /// Builds a one-pixel-wide frame with one band per value, so data[i] becomes row i, and
        /// stamps its PixelLine with frameNumber.
        /// </summary>
        public static FloatFrame From(float[] data, int frameNumber = 1)
        {
            var frame = new FloatFrame(new BandCount(data.Length), new LineWidth(1), BandNames.FromIndex(data.Length))
                { PixelLine = new PixelLineWithTimestamp(frameNumber) };
            for (var i = 0; i < data.Length; i++)
                frame[i, 0] = data[i];
            return frame;
        }

        public override void CombineIntoFrame(in RawFrame[] frames, in byte[] destinationArray, int destinationColumns,
            CombinationStrategy strategy)
        {
            // Same-width frames are concatenated byte for byte by the base class; any width
            // mismatch switches to resampling through ScaleMerge.
            if (frames.All(f =>
            {
                return f.Columns.Value == Columns.Value;
            }))
            {
                base.CombineIntoFrame(frames, destinationArray, destinationColumns, strategy);
                return;
            }
            ScaleMerge(frames, destinationArray, strategy);
        }

        public override void ScaleFrameData(in byte[] destinationArray, CombinationStrategy strategy,
            int destinationArrayOffset)
        {
            // Bytes per destination row at 4 bytes per float; floatScale is the source-column step
            // per output pixel, e.g. 1024 columns into width 512 gives a step of 2.
            var toArrayRow = MultiCameraImageWidth * 4;
            var floatScale = (float)Columns.Value / MultiCameraImageWidth;
            // A ratio within 0.0001 of 1 means the widths match, so rows are block-copied without
            // resampling.
            var scaleFlag = MathF.Abs(floatScale - 1) < 0.0001f;
            var maximumReadIndex = OrigLine.Length - 1;
            for (var row = 0; row < Rows.Value; row++)
            {
                if (scaleFlag)
                {
                    Buffer.BlockCopy(OrigLine, row * toArrayRow, destinationArray,
                        row * toArrayRow + destinationArrayOffset,
                        toArrayRow);
                    continue;
                }

                var index = 0;
                // Walks source columns in steps of floatScale and takes (int)i; with 2 columns
                // into width 4 the step 0.5 reads columns 0, 0, 1, 1, repeating pixels.
                for (float i = 0; i < Columns.Value; i += floatScale)
                {
                    var readIndex = row * Columns.Value + (int)i;
                    // ScaleDown averages each picked value with the next one in OrigLine, e.g.
                    // columns 0 and 1, then 2 and 3 when the step is 2; the very last element has
                    // no successor and is copied as is.
                    if (strategy == CombinationStrategy.ScaleDown && readIndex < maximumReadIndex)
                        _multiCameraBuffer[index++] = (float)((OrigLine[readIndex] + OrigLine[readIndex + 1]) / 2.0);
                    else
                        _multiCameraBuffer[index++] = OrigLine[readIndex];
                }

                // Each row is placed toArrayRow bytes after the previous one, shifted by
                // destinationArrayOffset.
                Buffer.BlockCopy(_multiCameraBuffer, 0, destinationArray, row * toArrayRow + destinationArrayOffset,
                    toArrayRow);
            }
        }

        public override RawFrame Copy()
        {
            return new FloatFrame(this);
        }

        /// <summary>
        /// Lays frames out one after another: this frame at offset 0, then each frame in order,
        /// each taking Rows*MultiCameraImageWidth floats; the step uses this frame's
        /// MultiCameraImageWidth for all frames.
        /// </summary>
        private void ScaleMerge(in RawFrame[] frames, in byte[] destinationArray,
            CombinationStrategy combinationStrategy,
            int offsetPixelsLeft = 0)
        {
            var currentOffset = Rows.Value * 4 * MultiCameraImageWidth;
            ScaleFrameData(destinationArray, combinationStrategy, 0);
            foreach (var frame in frames)
            {
                frame.ScaleFrameData(destinationArray, combinationStrategy, currentOffset);
                currentOffset += frame.Rows.Value * 4 * MultiCameraImageWidth;
            }
        }

        /// <summary>
        /// Reads the matrix data pixel by pixel: Data[w*Rows + r] becomes frame[r, w], so
        /// consecutive matrix values walk down the bands of one pixel. Band names are left null.
        /// </summary>
        public static FloatFrame From(FloatMatrix floatMatrix)
        {
            var frame = new FloatFrame(new BandCount(floatMatrix.Rows), new LineWidth(floatMatrix.Columns),
                null);
            int counter = 0;
            for (var w = 0; w < frame.Columns.Value; w++)
            {
                for (var r = 0; r < frame.Rows.Value; r++)
                {
                    frame[r, w] = floatMatrix.Data[counter++];
                }
            }

            return frame;
        }
        
        public override PixelFirstEnumerable IterateByPixel(PixelIndex begin, PixelIndex end)
        {
            throw new NotImplementedException();
        }

        public override WavelengthFirstEnumerable IterateByWavelength(WavelengthSelection wavelengthSelection)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes this frame minus minFrame element-wise into outFrame over this frame's length;
        /// outFrame may be this frame itself, since each element is read before it is written.
        /// </summary>
        public void Subi(FloatFrame minFrame, FloatFrame outFrame)
        {
            for (var i = 0; i < OrigLine.Length; i++)
                outFrame.OrigLine[i] = OrigLine[i] - minFrame.OrigLine[i];
        }

        /// <summary>
        /// Returns a frame of reciprocals, mapping 0 to 0 instead of infinity; band names are
        /// regenerated from indices rather than copied.
        /// </summary>
        public FloatFrame Inverse()
        {
            var newFrame = new FloatFrame(Rows.Value, Columns.Value);
            var newValues = newFrame.OrigLine;
            for (var i = 0; i < OrigLine.Length; i++)
            {
                var value = OrigLine[i];
                newValues[i] = value == 0 ? 0 : 1 / value;
            }

            return newFrame;
        }

        /// <summary>
        /// Converts any RawFrame to floats through its [band, pixel] indexer; band names are left
        /// null.
        /// </summary>
        public static FloatFrame From(RawFrame frame)
        {
            var ret = new FloatFrame(frame.Rows, frame.Columns, null);
            for (var w = 0; w < ret.Columns.Value; w++)
            {
                for (var r = 0; r < ret.Rows.Value; r++)
                {
                    ret[r, w] = frame[r, w];
                }
            }

            return ret;
        }

        /// <summary>
        /// The integer v is stored as a float in every element.
        /// </summary>
        public static FloatFrame CreateWithValue(int rows, int columns, int v)
        {
            var f = new FloatFrame(rows, columns);
            for (var i = 0; i < f.OrigLine.Length; i++)
                f.OrigLine[i] = v;
            return f;
        }
        
        /// <summary>
        /// Reverses the byte order of each 4-byte group from index up to index+length, swapping the
        /// endianness of 32-bit values.
        /// </summary>
        public static void Reverse(byte[] array, int index, int length)
        {
            for (var i = index + length; index < i; index += 4)
                Array.Reverse(array, index, 4);
        }
    }
}
