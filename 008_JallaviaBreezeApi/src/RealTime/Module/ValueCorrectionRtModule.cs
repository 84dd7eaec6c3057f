/*
 * Sets or rebuilds marked pixel values in each block of a converted frame, taking the set of
 * marked pixels from the dark reference. When new references arrive, PixelMaskCalculator compares
 * each pixel's dark average with the spread of its band and flags outliers. The resulting mask
 * frame is handed to the shared ValueCorrectionPixels. Apply then uses that object's per-block
 * point lists to zero some points and rebuild others from the mean of their positive neighbours,
 * writing straight into the block's column-major array. The mask is recomputed only when the white
 * or dark reference object changes.
 */
using MathNet.Numerics.LinearAlgebra.Storage;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using System;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    public class ValueCorrectionRtModule : IRtModule
    {
        private readonly ValueCorrectionPixels _valueCorrectionPixels;
        private MaxSignal _maxSignal;
        public const int W = 0;
        public const int P = 1;
        public const double SpikeStdevTvalue = 4.891638482613603;
        public const double StdevTvalue = 2.5758291030596365;
        private WhiteReference? _latestWhiteReference;
        private DarkReference? _latestDarkReference;

        public class PixelMaskCalculator
        {
            /// <summary>
            /// These 3 and 4 hide the outer class's constants of the same names inside this nested
            /// class, so CalculatePixelMaskMatrix passes 3 and 8 as thresholds.
            /// </summary>
            private static readonly double StdevTvalue = 3;
            private static readonly double SpikeStdevTvalue = 4;

            public static FloatMatrix CalculatePixelMaskMatrix(DarkReference reference, MaxSignal maxSignal)
            {
                return CalculatePixelMatrix(reference, StdevTvalue, SpikeStdevTvalue * 2, maxSignal);
            }

            [System.Runtime.CompilerServices.MethodImpl(
                System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining |
                System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization
            )]
            internal static FloatMatrix CalculatePixelMatrix(DarkReference reference, double tValue, double tValue2, MaxSignal maxSignal)
            {
                // Only the dark reference is used: its average frame, its per-pixel standard
                // deviation at the given max signal, and the per-band means of that average.
                var average = reference.Average();
                var rows = average.Rows.Value;
                var columns = average.Columns.Value;
                var samples = reference.RawFile.Count;

                var stdevMatrix = reference.Stastistics(maxSignal).StdDevMatrix;
                FloatMatrix averageMatrix = new(average);
                var averageRowMeanMatrix = averageMatrix.RowMeans();

                // Each pixel's deviation is divided by its band's mean, giving a relative spread;
                // e.g. a deviation of 2 in a band with mean 100 gives 0.02.
                var stderrMatrix = stdevMatrix.DivColumnVector(averageRowMeanMatrix);
                // Columns whose relative spread is the same in every band are skipped by the mask
                // loop.
                var varianceColumnsMatrix = CalculateStderrVariance(stderrMatrix);

                FloatMatrix maskMatrix = new(rows, columns);

                // Pre-calculate stdev for each row (band)
                var rowStdevs = new double[rows];
                // Sample standard deviation of the averaged dark values across all columns of each
                // band. The data is column-major, so element (row, column) sits at column * rows +
                // row. With a single column, columns - 1 is 0 and the result is NaN or infinity.
                unsafe
                {
                    fixed (float* averageMatrixDataPtr = averageMatrix.Data)
                    fixed (float* averageRowMeanMatrixDataPtr = averageRowMeanMatrix.Data)
                    {
                        for (var row = 0; row < rows; row++)
                        {
                            double sumSquaredDiffs = 0;
                            float avg = averageRowMeanMatrixDataPtr[row];
                            for (var column = 0; column < columns; column++)
                            {
                                double diff = averageMatrixDataPtr[column * rows + row] - avg;
                                sumSquaredDiffs += diff * diff;
                            }
                            rowStdevs[row] = System.Math.Sqrt(sumSquaredDiffs / (columns - 1));
                        }
                    }
                }

                unsafe
                {
                    fixed (float* averageMatrixDataPtr = averageMatrix.Data)
                    fixed (float* stdevMatrixDataPtr = stdevMatrix.Data)
                    fixed (float* stderrMatrixDataPtr = stderrMatrix.Data)
                    fixed (float* maskMatrixDataPtr = maskMatrix.Data)
                    fixed (float* averageRowMeanMatrixDataPtr = averageRowMeanMatrix.Data) 
                    fixed (bool* varianceColumnsPtr = varianceColumnsMatrix)
                    fixed (double* rowStdevsPtr = rowStdevs)
                    {
                        float nan = float.NaN;

                        // Optimize memory access by processing column by column for paged/column-major data
                        for (var column = 0; column < columns; column++)
                        {
                            bool columnHasVariance = varianceColumnsPtr[column];
                            int columnOffset = column * rows;

                            // Skip columns with no variance to save time
                            if (!columnHasVariance)
                            {
                                continue;
                            }

                            for (var row = 0; row < rows; row++)
                            {
                                int index = columnOffset + row;
                                float stderrValue = stderrMatrixDataPtr[index];

                                // Skip NaNs early to save memory lookups in the inner branches
                                if (float.IsNaN(stderrValue))
                                {
                                    continue;
                                }

                                float avgMean = averageRowMeanMatrixDataPtr[row];
                                double absDiff = System.Math.Abs(averageMatrixDataPtr[index] - avgMean);

                                // Two-level test against the band spread. Beyond tValue2 spreads a
                                // pixel is marked outright; between tValue and tValue2 spreads it
                                // is marked only if its own deviation is zero or its relative
                                // spread exceeds tValue. E.g. with band mean 100, band spread 2
                                // and thresholds 3 and 8: an average of 117 is marked, 107 only
                                // under the extra test, and 105 never. Unmarked cells get no write
                                // here.
                                if (absDiff > tValue2 * rowStdevsPtr[row])
                                {
                                    maskMatrixDataPtr[index] = 1;
                                }
                                else if (absDiff > tValue * rowStdevsPtr[row])
                                {
                                    float stdValue = stdevMatrixDataPtr[index];
                                    if (stdValue == 0 || stderrValue > tValue)
                                    {
                                        maskMatrixDataPtr[index] = 1;
                                    }
                                }
                            }
                        }
                    }
                }
                return maskMatrix;
            }

            [System.Runtime.CompilerServices.MethodImpl(
                System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining |
                System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization
            )]
            private static unsafe bool[] CalculateStderrVariance(FloatMatrix stderrMatrix)
            {
                var rows = stderrMatrix.Rows;
                var columns = stderrMatrix.Columns;
                bool[] varianceColumns = new bool[columns];

                fixed (float* stderrMatrixDataPtr = stderrMatrix.Data)
                fixed (bool* varianceColumnsPointer = varianceColumns)
                {
                    // A column counts as varying when any later row differs from its first row.
                    // Since NaN compares unequal, a NaN in a column of two or more rows also
                    // counts. With a single row every column stays false, so no cell is marked.
                    for (var column = 0; column < columns; column++)
                    {
                        int startPos = column * rows;
                        float firstValue = stderrMatrixDataPtr[startPos];

                        for (var row = 1; row < rows; row++)
                        {
                            if (stderrMatrixDataPtr[startPos + row] != firstValue)
                            {
                                varianceColumnsPointer[column] = true;
                                break;
                            }
                        }
                    }
                }
                return varianceColumns;
            }
        }

        public ValueCorrectionRtModule(ValueCorrectionPixels valueCorrectionPixels, MaxSignal maxSignal)
        {
            _maxSignal = maxSignal;
            _valueCorrectionPixels = valueCorrectionPixels;
        }

        public void SetLatestReferences(RtReference references, int blocks, int cameraId)
        {
            var whiteReference = references.WhiteReference[cameraId];
            var darkReference = references.DarkReference[cameraId];

            // References are compared by identity, so the same objects arriving again skip the
            // mask calculation; the white reference takes part only in this check.
            if (ReferenceEquals(_latestWhiteReference, whiteReference) && ReferenceEquals(_latestDarkReference, darkReference))
            {
                return;
            }

            // Without a dark reference nothing is added, but both references are still recorded.
            if (darkReference != null)
            {
                FloatMatrix maskMatrix = PixelMaskCalculator.CalculatePixelMaskMatrix(darkReference, _maxSignal);
                RtFrame pixelFrame = new(maskMatrix, blocks);
                _valueCorrectionPixels.AddFromFrame(pixelFrame);
            }

            _latestWhiteReference = whiteReference;
            _latestDarkReference = darkReference;
        }

        public void Apply(FloatMatrix xMatrix, int block)
        {
            // Skipped entirely when ValueCorrectionPixels reports value correction as off.
            if (_valueCorrectionPixels.ApplyValueCorrection)
            {
                ValueCorrectionPixels.ValueCorrectionBlockInfo info = _valueCorrectionPixels.Block(block);
                int[][] neighbours = _valueCorrectionPixels.Neighbours;

                int resetIndex = info.ResetIndex;
                // The cast requires dense column-major storage; indices in PointIndex and
                // Neighbours address this raw array directly.
                float[] data = ((DenseColumnMajorMatrixStorage<float>)xMatrix.Matrix.Storage).Data;
                int[] pointIndex = info.PointIndex;

                // First the leading ResetIndex points are forced to 0 if positive. Doing this
                // before the averaging keeps their values out of any neighbour mean.
                for (int i = 0; i < resetIndex; i++)
                {
                    int index = pointIndex[i];
                    if (data[index] > 0)
                    {
                        data[index] = 0f;
                    }
                }

                // Then the leading Index points are replaced by the mean of their positive
                // neighbours, or 0 if there are none; e.g. neighbours 10, 0, 14, -2 give 24 / 2 =
                // 12. Writes happen in place, so a point rebuilt earlier in the loop can feed a
                // later point's mean.
                int indexLength = info.Index;
                for (int i = 0; i < indexLength; i++)
                {
                    int index = pointIndex[i];
                    int point = 0;
                    float sum = 0;
                    int[] neighbour = neighbours[index];

                    for (int j = 0; j < neighbour.Length; j++)
                    {
                        var p = data[neighbour[j]];
                        if (p > 0)
                        {
                            sum += p;
                            point++;
                        }
                    }
                    data[index] = point > 0 ? sum / point : 0;
                }
            }
        }

        public override string ToString() => "ValueCorrection";

        /// <summary>
        /// The module holds no resources of its own, so there is nothing to release.
        /// </summary>
        public void CleanUp()
        {
        }
    }
}
