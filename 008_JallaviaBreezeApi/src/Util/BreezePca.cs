/*
 * Fits a principal component model to a samples-by-bands float matrix and then scores more samples
 * against it. WithPca collects the pixels that have variance from a frame list. It can pick a
 * spread-out subset of them as training rows through BreezePcaHelper.MarkTrainTest. It copies
 * those rows into a column-major matrix with CreateData, centers it, and runs the constructor,
 * which computes loadings P and training scores t. Predict relies on two things WithPca leaves
 * behind: the column means kept in CenterMeans and the training-first order of the point list. It
 * treats the first t.ColumnCount points as already fitted and scores the rest in batches.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Storage;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jallavia.Breeze.Api.Util
{
    public class BreezePca
    {
        /// <summary>
        /// Band means subtracted from the training matrix. Only WithPca sets them, and both Predict
        /// overloads center new rows with them.
        /// </summary>
        public float[] CenterMeans { get; private set; }
        public float[] ExplainedVariance;
        /// <summary>
        /// Training scores: one row per component and one column per training row, computed as P
        /// times the transposed data.
        /// </summary>
        public readonly Matrix<float> t;
        /// <summary>
        /// Loadings: each row is one component's direction over the bands, so the column count
        /// equals the band count.
        /// </summary>
        public readonly Matrix<float> P;

        /// <summary>
        /// Decomposes whichever Gram matrix is smaller. With fewer rows than columns it factors
        /// X*X^T (rows by rows) and derives the loadings from it; otherwise it factors X^T*X
        /// (columns by columns), whose singular vectors are the loadings directly. The input is
        /// expected to be centered already, as WithPca does, and must use dense column-major
        /// storage for ParallelTranspose.
        /// </summary>
        public BreezePca(Matrix<float> matrix)
        {
            try
            {
                // MathNet threading is a process-wide setting; the finally block switches it to
                // single-threaded afterwards whatever it was before, even when the decomposition
                // throws.
                MathNet.Numerics.Control.UseMultiThreading();
                MathNet.Numerics.LinearAlgebra.Factorization.Svd<float> SVD;
                var r = matrix.RowCount;
                var c = matrix.ColumnCount;
                var matrix2 = ParallelTranspose(matrix);
                // Example: 50 training pixels with 200 bands take this branch and factor a 50 by
                // 50 matrix instead of a 200 by 200 one.
                if (r < c)
                {
                    SVD = matrix.Multiply(matrix2).Svd(true);
                    // Since X*X^T = U S U^T, row q of U^T*X equals sigma_q times the q-th loading,
                    // where S[q] is sigma_q squared.
                    P = SVD.VT.Multiply(matrix);
                    var S = SVD.S;
                    for (var q = 0; q < S.Count; q++)
                    {
                        // Dividing by sqrt(S[q]) = sigma_q brings that row to unit length; for
                        // example, S[q] = 4 scales the row by 0.5.
                        var scale = (float)(1 / Math.Sqrt(S[q]));
                        for (var p = 0; p < c; p++)
                        {
                            P[q, p] *= scale;
                        }
                    }
                }
                else
                {
                    SVD = matrix2.Multiply(matrix).Svd(true);
                    // For the symmetric X^T*X the rows of VT are already unit-length eigenvectors,
                    // so they serve as the loadings unchanged.
                    P = SVD.VT;
                }

                t = P.Multiply(matrix2);
                var S1 = SVD.S;
                var components = Math.Min(r, c);
                // The singular values of the Gram matrix are already the squared singular values
                // of the data, so each ratio is a share of their sum over the first min(r, c)
                // values; the shares add up to one.
                var varSum = S1.Take(components).Sum();
                ExplainedVariance = new float[components];
                for (var i = 0; i < components; i++)
                {
                    var varianza = S1[i];
                    ExplainedVariance[i] = varianza / varSum;
                }
            }
            finally
            {
                MathNet.Numerics.Control.UseSingleThread();
            }
        }

        /// <summary>
        /// Copies a dense column-major matrix into a new cols by rows matrix; the storage cast
        /// throws for any other storage kind. Each parallel iteration reads one contiguous input
        /// column and writes it across one output row, so no two iterations touch the same cell.
        /// </summary>
        public static unsafe Matrix<float> ParallelTranspose(Matrix<float> matrix)
        {
            var inputData = ((DenseColumnMajorMatrixStorage<float>)matrix.Storage).Data;
            var rows = matrix.RowCount;
            var cols = matrix.ColumnCount;
            var outmatrix = CreateMatrix.Dense<float>(cols, rows);
            var outputData = ((DenseColumnMajorMatrixStorage<float>)outmatrix.Storage).Data;

            System.Threading.Tasks.Parallel.For(0, cols, c =>
            {
                var colStartIn = c * rows;
                fixed (float* rawDataPtr = inputData, rawDataPtr2 = outputData)
                {
                    float* colPtr = rawDataPtr + colStartIn;
                    // Input cell (r, c) sits at c*rows + r and its target (c, r) sits at r*cols +
                    // c, hence the start at c and the stride of cols. For a 3 by 2 input, c = 1
                    // writes output indices 1, 3 and 5.
                    float* iPtr = rawDataPtr2 + c;
                    for (var r = 0; r < rows; ++r)
                    {
                        *iPtr = *colPtr;
                        ++colPtr;
                        iPtr += cols;
                    }
                }
            });
            return outmatrix;
        }

        /// <summary>
        /// t has one column per training row, so this returns the number of training samples rather
        /// than the number of loadings; Predict uses the same count.
        /// </summary>
        public int Components()
        {
            return t.ColumnCount;
        }

        /// <summary>
        /// Copies row componentIndex of t, which is that component's score for every training
        /// sample.
        /// </summary>
        public Vector<float> T(int componentIndex)
        {
            var scores = t.ColumnCount;
            var vector = CreateVector.Dense<float>(scores);
            for (var index = 0; index < scores; ++index)
            {
                vector[index] = t[componentIndex, index];
            }

            return vector;
        }

        public Matrix<float> T()
        {
            return t;
        }

        public double ValueP(int componentIndex, int index)
        {
            return P[componentIndex, index];
        }

        public Matrix<float> Scores(int components = 3)
        {
            return Components(T(), components);
        }

        /// <summary>
        /// Transposes the first components rows of a component-by-sample score matrix into a
        /// sample-by-component matrix, capped at the rows that exist. A 5 by 100 t with components
        /// = 3 gives 100 by 3; with components = 8 it gives 100 by 5.
        /// </summary>
        public static Matrix<float> Components(Matrix<float> scores, int components)
        {
            var xs = CreateMatrix.Dense<float>(scores.ColumnCount, Math.Min(scores.RowCount, components));

            for (var i = 0; i < xs.RowCount; i++)
            {
                for (var j = 0; j < xs.ColumnCount; j++)
                {
                    xs[i, j] = scores[j, i];
                }
            }

            return xs;
        }

        /// <summary>
        /// Records are reference types, so MarkTrainTest can flip Train on entries inside the list.
        /// Value holds the centroid only when training rows are being selected and stays 0
        /// otherwise.
        /// </summary>
        public record PointValue(int X, int Y, float Value = 0.0f)
        {
            public bool Train;
        }

        /// <summary>
        /// Frames are indexed by pixel row (frameList[y]). If no pixel has variance, the method
        /// returns without calling action. Otherwise action receives the model, the point list
        /// reordered with the training points first, the training count, and the skipped
        /// no-variance pixels.
        /// </summary>
        public static void WithPca(ISpatialObject baseArea,
            RtFrameStackList.RealtimeFrameList frameList,
            Action<BreezePca, List<PointValue>, int,
                List<PointValue>> action, int maxPoints = 0)
        {
            var wavelength = frameList.BandNames.ToFloatArray();
            var points = new List<PointValue>(baseArea.PixelCount);
            // A maxPoints of 0 or less trains on every pixel that has variance; a positive value
            // keeps at most that many, chosen by spread of centroid.
            var selectTrain = maxPoints > 0;
            var noVariancePoints = new List<PointValue>();
            baseArea.ForEveryPixel((x, y) =>
            {
                var frame = frameList[y];

                if (!frame.HasVariance(x))
                {
                    noVariancePoints.Add(new PointValue(x, y));
                    return;
                }
                if (selectTrain)
                {
                    points.Add(new PointValue(x, y, frame.Centroid(x, wavelength)));
                }
                else
                {
                    points.Add(new PointValue(x, y) { Train = true });
                }
            });
            if (points.Count <= 0)
            {
                return;
            }
            var trainPoints = points.Count;

            if (selectTrain)
            {
                // MarkTrainTest sorts the marked points to the front, so the first trainPoints
                // entries are the rows CreateData reads.
                trainPoints = BreezePcaHelper.MarkTrainTest(points, maxPoints);
            }
            var matrix = CreateData(frameList, points, trainPoints);
            var CenterMeans = BreezePcaHelper.CenterMatrix(matrix);
            var pca = new BreezePca(matrix);
            pca.CenterMeans = CenterMeans;
            action(pca, points, trainPoints, noVariancePoints);
        }

        /// <summary>
        /// Copies points[offset] through points[offset + rowCount - 1] into a rowCount by bands
        /// column-major matrix, creating one when none is given. A supplied matrix must be dense
        /// column-major with exactly rowCount rows, because every index is computed from rowCount.
        /// Band i of row r lands at r + i*rowCount; row 1, band 2 of a 4-row matrix is index 9.
        /// </summary>
        public static Matrix<float> CreateData(RtFrameStackList.RealtimeFrameList frameList,
            List<PointValue> points,
            int rowCount, int offset = 0, Matrix<float> matrix = null)
        {
            var bands = frameList.BandCount.Value;
            if (matrix == null)
            {
                matrix = CreateMatrix.Dense<float>(rowCount, bands);
            }
             
            var rawData = ((DenseColumnMajorMatrixStorage<float>)matrix.Storage).Data;
            BlockLayout blockLayout = frameList.BlockLayout;
            var blocks = blockLayout.Blocks;
            System.Threading.Tasks.Parallel.For(0, rowCount, r =>
            {
                var p = points[offset + r];
                var frame = frameList[p.Y];
                int rawDataIndex = r;
                int blockIndex = 0;
                for (int i = 0; i < bands; i++)
                {
                    // The block layout maps band position i to that band's slot in the frame's
                    // band arrays.
                    var blockOffset = blocks[blockIndex];
                    rawData[rawDataIndex] = frame.Bands[blockOffset][p.X];
                    blockIndex++;
                    rawDataIndex += rowCount;
                }
            });
            return matrix;
        }

        /// <summary>
        /// Projects the points after the first t.ColumnCount entries onto the loadings in batches of
        /// at most maxPoints rows, calling the action with the scores, the start offset and the
        /// batch size.
        /// </summary>
        public void Predict(List<PointValue> points,
            RtFrameStackList.RealtimeFrameList frameList,
            Action<Matrix<float>, int, int> action,
            int maxPoints = int.MaxValue)
        {
            var nSel = t.ColumnCount;
            // Points before the score matrix's column count are skipped as training rows; that
            // count is the number of training samples.
            var rest = Math.Min(points.Count - nSel, maxPoints);
            if (rest <= 0)
            {
                return;
            }
            var offset = nSel;
            // P is transposed once so that each batch needs only a single product of (batch by
            // bands) and (bands by components).
            var p2 = ParallelTranspose(P);
            Matrix<float> dense = null;
            Matrix<float> result = null;

            // Example: 1000 points, 200 of them training, maxPoints 300. Batches start at 200, 500
            // and 800 with sizes 300, 300 and 200, and the last batch gets new buffers because its
            // size differs.
            while (rest > 0)
            {
                // The buffer is reused across batches of equal size; a batch of another size gets
                // fresh matrices.
                if (dense != null && dense.RowCount != rest)
                {
                    dense = null;
                    result = null;
                }
                dense = CreateData(frameList, points, rest, offset, dense);

                // Centers with the training means, not with the batch's own means.
                BreezePcaHelper.CenterMatrix(dense, CenterMeans);
                if (result == null)
                {
                    result = dense.Multiply(p2);
                }
                else
                {
                    dense.Multiply(p2, result);
                }

                // The next batch of the same size overwrites result, so the action must copy
                // anything it keeps.
                action(result, offset, rest);
                offset += rest;
                rest = Math.Min(points.Count - offset, maxPoints);
            }
        }

        /// <summary>
        /// Centers X in place, so the caller's matrix changes, and returns one row of scores per
        /// row of X. When CenterMeans is null, CenterMatrix computes and subtracts X's own column
        /// means instead.
        /// </summary>
        public Matrix<float> Predict(Matrix<float> X)
        {
            BreezePcaHelper.CenterMatrix(X, CenterMeans);
            return X.Multiply(P.Transpose());
        }
    }
}
