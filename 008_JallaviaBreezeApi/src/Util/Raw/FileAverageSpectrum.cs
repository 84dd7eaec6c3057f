/*
 * Computes the mean spectrum over a spatial object's pixels in a measurement's raw file, returning
 * one float per band or null. Perform builds a bitmap of the object's pixels inside its bounding
 * box. It then streams the file row by row from the box's top edge, so loop row i matches mask row
 * i. When the measurement has references, each row passes through an RtFramePredictor and is read
 * from float blocks that hold each pixel's spectrum in one run; otherwise the raw line is read
 * directly, with bands spaced one line width apart. Both paths sum per thread, merge under one
 * lock into shared sums and a pixel count, and skip pixels whose values never change.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Hardware.Device.Util;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jallavia.Breeze.Api.Util.Raw
{
    public static class FileAverageSpectrum
    {
        /// <summary>
        /// Returns null when the bounding box starts at a negative coordinate, has zero width or
        /// height, or when no masked pixel passes the variance test. Progress advances once per box
        /// row, whether or not a frame was read for it.
        /// </summary>
        public static float[] Perform(IBreezeProgress pManager, Measurement measurement, ISpatialObject spatialObject)
        {
            var rawFile = measurement.RawFile;
            var header = rawFile.ReadHeader();
            int bands = header.BandCount.Value;
            
            // Accumulator for sum
            double[] sumSpectrum = new double[bands];

            // Get bounds
            var bounds = spatialObject.BoundingBox;
            
            // Check if object has valid area
            if (bounds.Y < 0 || bounds.X < 0 || bounds.Width == 0 || bounds.Height == 0) 
            {
                return null; 
            }

            // Pre-compute mask
            var mask = new bool[bounds.Width * bounds.Height];
            // Pixels reported outside the bounding box are dropped. The mask index is row * width
            // + column relative to the box: with X=90, Y=20, Width=50, pixel (95, 22) sets index
            // 2*50+5 = 105.
            spatialObject.ForEveryPixel((x, y) => 
            {
                 int mx = x - bounds.X;
                 int my = y - bounds.Y;
                 if (mx >= 0 && mx < bounds.Width && my >= 0 && my < bounds.Height)
                 {
                     mask[my * bounds.Width + mx] = true;
                 }
            });

            pManager.SetMaximumAndReset(bounds.Height);

            // Stays null when the measurement has no references, which selects the direct raw-line
            // path inside the row loop.
            RtFramePredictor fp = null;

            //---- Handle RT eventually ----
            var wf = new RtWorkflow() {ConvertTo = measurement.Workflow.ConvertTo};
            if (measurement.HasAnyReferences)
            {
                var pixelValue = ApplyChangesHandler.GetOrCalculateMaxSignal(measurement, header.RgbBands);
                var refM = new List<Measurement> { measurement };
                using var info = new WorkflowInfo(refM, header.RgbBands, pixelValue)
                {
                    BandNames = header.BandNames
                };
                fp = new RtFramePredictor(pManager, wf, info, header.BandCount, header.LineWidth, header.BandNames, 
                    header.RgbBands, pixelValue);
            }

            long totalValidPixels = 0;
            var syncLock = new object();

            // Using FrameIterator to navigate to ROI
            // Note: bounds.Y is the start row
            try
            {
                using FrameIterator fi = new FrameIterator(rawFile.File, header, null, true, 0L, 0, null, 1);

                var rt = new RtReference(measurement);
                // Skipping bounds.Y rows aligns loop index i with mask row i. Rows past the end of
                // the file are not read, but they still advance progress.
                fi.Skip(bounds.Y);
                
                // We iterate the rows of the bounding box
                for (int i = 0; i < bounds.Height; i++)
                {
                    if (fi.HasMoreFrames())
                    {
                        var frames = fi.NextChunks();
                        // Only the first chunk feeds the direct path, while the predictor receives
                        // the whole chunk array.
                        var frame = frames[0];
                        if (frame != null)
                        {
                            //---- Handle RT ----
                            if (fp != null)
                            {
                                var result = fp.Apply(frames, rt);
                                var rtFrame = result[0].ReferenceOrRawFrame;

                                var layout = rtFrame.GetBlockLayout();
                                var allMatrices = rtFrame.FloatMatrices;
                                int blockCount = layout.GetBlockCount();

                                // The corrected frame is split into column blocks, each a matrix
                                // whose columns are pixels. Blocks run in parallel, each thread
                                // with its own ThreadLocalData, so the lock is taken once per
                                // thread rather than once per pixel.
                                Parallel.For<ThreadLocalData>(0, blockCount,
                                    () => new ThreadLocalData(bands),
                                    (blockIdx, state, localData) =>
                                    {
                                        var matrix = allMatrices[blockIdx];
                                        var data = matrix.Data;
                                        
                                        int offset = layout.Offsets[blockIdx];
                                        
                                        int stride = matrix.Columns;
                                        
                                        // Row start for this y in the mask
                                        int bboxRow = i * bounds.Width;

                                        var localSum = localData.Sum;

                                        for (int x = 0; x < stride; x++)
                                        {
                                            // Converts a block-local column to a box column: block
                                            // offset 100, x = 5 and bounds.X = 90 give x_local 15.
                                            // Columns outside the box are rejected before the mask
                                            // is read, so mIdx stays inside mask row i.
                                            int x_local = offset + x - bounds.X;
                                            if (x_local >= 0 && x_local < bounds.Width)
                                            {
                                                int mIdx = bboxRow + x_local;
                                                if (mask[mIdx])
                                                {
                                                    // Each pixel holds its spectrum contiguously
                                                    var spectrum = data.AsSpan(x * bands, bands);
                                                    // Pixels whose band values are all equal are left
                                                    // out of both the sum and the count.
                                                    if (HasVarianceSpan(spectrum))
                                                    {
                                                        for (int band = 0; band < bands; band++)
                                                            localSum[band] += spectrum[band];
                                                        localData.Count++;
                                                    }
                                                }
                                            }
                                        }

                                        return localData;
                                    },
                                    localData =>
                                    {
                                        // Several threads' finalizers can run at once, so the lock
                                        // guards both the shared sums and totalValidPixels.
                                        lock (syncLock)
                                        {
                                            for (int j = 0; j < bands; j++)
                                                sumSpectrum[j] += localData.Sum[j];
                                            totalValidPixels += localData.Count;
                                        }
                                    }
                                );
                            }
                            //---- end RT handling ----
                            else
                            {
                                int columns = frame.Columns.Value;
                                int rowOffsetInMask = i * bounds.Width;

                                // Dispatches on frame type so the generic accumulator reads the
                                // typed OrigLine array. A frame of any other type adds nothing for
                                // this row.
                                if (frame is ShortFrame sf)
                                    AccumulatePixelsParallel(sf.OrigLine, frame, columns, bands, bounds,
                                        mask, rowOffsetInMask, sumSpectrum, ref totalValidPixels, syncLock);
                                else if (frame is FloatFrame ff)
                                    AccumulatePixelsParallel(ff.OrigLine, frame, columns, bands, bounds,
                                        mask, rowOffsetInMask, sumSpectrum, ref totalValidPixels, syncLock);
                                else if (frame is ByteFrame bf)
                                    AccumulatePixelsParallel(bf.OrigLine, frame, columns, bands, bounds,
                                        mask, rowOffsetInMask, sumSpectrum, ref totalValidPixels, syncLock);
                            }
                        }
                    }
                    pManager.IncStep(1);
                }
            }
            catch (Exception e)
            {
                // Any failure while reading or accumulating is rethrown with the original as inner
                // exception. The finally block still disposes the predictor.
                throw new Exception("Error during spectrum calculation", e);
            }
            finally
            {
                fp?.Dispose();
            }

            if (totalValidPixels > 0)
            {
                float[] avg = new float[bands];
                // Multiplies by the reciprocal instead of dividing per band: a band sum of 500
                // over 4 pixels gives 500 * 0.25 = 125. Sums stay in double until this final cast
                // to float, limiting rounding error over many pixels.
                double invTotal = 1.0 / totalValidPixels;
                for (int j = 0; j < bands; j++)
                {
                    avg[j] = (float)(sumSpectrum[j] * invTotal);
                }
                return avg; 
            }
            return null;
        }

        /// <summary>
        /// Adds one raw line's masked pixels into the shared sums. The line stores band b of pixel
        /// c at b * columns + c, so with 640 columns, band 2 of pixel 10 is at 1290.
        /// CreateTruncating turns the byte, short or float sample into a double.
        /// </summary>
        static void AccumulatePixelsParallel<T>(
            T[] origLine,
            RawFrame frame,
            int columns,
            int bands,
            RtRectangle bounds,
            bool[] mask,
            int rowOffsetInMask,
            double[] sumSpectrum,
            ref long totalValidPixels,
            object syncLock) where T : struct, System.Numerics.INumber<T>
        {
            // A ref parameter cannot be captured by the lambdas. The count is therefore gathered
            // in this local and added to totalValidPixels after Parallel.For returns, by which
            // time every finalizer has run.
            long rowValidPixels = 0;

            Parallel.For<ThreadLocalData>(0, bounds.Width,
                () => new ThreadLocalData(bands),
                (x, state, localData) =>
                {
                    // x counts box columns and origX is the matching column in the full line.
                    // rowOffsetInMask is i * width, so mIdx addresses this row of the mask.
                    int origX = bounds.X + x;
                    int mIdx = rowOffsetInMask + x;
                    if (mask[mIdx] && HasVariance(frame, origX))
                    {
                        double[] localSum = localData.Sum;
                        int idx = origX;
                        for (int b = 0; b < bands; b++)
                        {
                            localSum[b] += double.CreateTruncating(origLine[idx]);
                            idx += columns;
                        }
                        localData.Count++;
                    }
                    return localData;
                },
                localData =>
                {
                    lock (syncLock)
                    {
                        double[] localSum = localData.Sum;
                        for (int b = 0; b < bands; b++)
                            sumSpectrum[b] += localSum[b];
                        rowValidPixels += localData.Count;
                    }
                });

            totalValidPixels += rowValidPixels;
        }

        /// <summary>
        /// Returns false for an empty span or a single value. Returns true as soon as a value
        /// differs from the first by more than Single.Epsilon, the smallest positive float, so
        /// nearly any difference counts.
        /// </summary>
        static bool HasVarianceSpan(ReadOnlySpan<float> data)
        {
            if (data.Length == 0)
                return false;
            float first = data[0];
            for (int i = 1; i < data.Length; i++)
            {
                if (System.Math.Abs(data[i] - first) > Single.Epsilon)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Holds one thread's partial band sums and pixel count. Each Parallel.For worker gets its
        /// own instance, so the per-pixel loops need no locking.
        /// </summary>
        private class ThreadLocalData
        {
            public double[] Sum;
            public long Count;
            public ThreadLocalData(int bands)
            {
                Sum = new double[bands];
            }
        }

        /// <summary>
        /// Compares the value at pixelIndex with the same column in each later frame row, stepping
        /// by the column count. A frame with one row returns false, so its pixels are never
        /// counted.
        /// </summary>
        static bool HasVariance(RawFrame frame, int pixelIndex) 
        {
            // Checks if the pixel varies across the rows of its column
            int columns = frame.Columns.Value;
            int rows = frame.Rows.Value;
            
            float firstValue = frame[pixelIndex];
            
            // Check subsequent rows at this column
            for (int row = 1; row < rows; row++)
            {
                float d = frame[pixelIndex + row * columns];
                if (System.Math.Abs(d - firstValue) > Single.Epsilon)
                    return true;
            }
            
            return false;
        }
    }
}
