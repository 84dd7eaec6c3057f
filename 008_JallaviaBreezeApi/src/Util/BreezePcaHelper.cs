/*
 * Holds the matrix and sample helpers used around the PCA fit: column centering in place on dense
 * column-major float storage, choosing training points spread over their sort values, and writing
 * a matrix to a semicolon-separated file. BreezePca calls CenterMatrix and MarkTrainTest before
 * fitting, and calls CenterMatrix again with the stored means when it projects new data.
 */
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Jallavia.Breeze.Api.Util
{
    public class BreezePcaHelper
    {
        /// <summary>
        /// Without columnMeans it computes each column's mean from the matrix itself; with them it
        /// only subtracts. Either way the matrix is changed in place and the means used are
        /// returned. A column of 1, 2, 6 has mean 3 and becomes -2, -1, 3. A matrix with zero rows
        /// gives NaN means.
        /// </summary>
        public static unsafe float[] CenterMatrix(Matrix<float> xMatrix, float[] columnMeans = null)
        {
            var rawData = ((MathNet.Numerics.LinearAlgebra.Storage.DenseColumnMajorMatrixStorage<float>)xMatrix.Storage).Data;
            var rows = xMatrix.RowCount;
            var cols = xMatrix.ColumnCount;
            if (columnMeans == null)
            {
                columnMeans = new float[cols];

                System.Threading.Tasks.Parallel.For(0, cols, c =>
                {
                    float mean = 0.0f;
                    for (var r = 0; r < rows; r++)
                    {
                        mean += rawData[c * rows + r];
                    }

                    columnMeans[c] = mean / rows;
                });
            }
            System.Threading.Tasks.Parallel.For(0, cols, c =>
            {
                var colStartIn = c * rows;
                fixed (float* rawDataPtr = rawData, columnMeansPtr = columnMeans)
                {
                    var colPtr = rawDataPtr + colStartIn;
                    float mean = columnMeansPtr[c];
                    for (var r = 0; r < rows; r++)
                    {
                        var cellPtr = colPtr + r;
                        *cellPtr = *cellPtr - mean;
                    }
                }
            });

            return columnMeans;
        }

        /// <summary>
        /// Sorts by Value, marks up to number points as Train, moves the marked points to the
        /// front, and returns how many were marked. Unless evenly is set or all values are equal,
        /// the value range is cut into sample equal-width bins. Each pass takes the first unmarked
        /// point in each bin, and passes repeat until enough points are marked, so empty bins are
        /// made up from fuller ones.
        /// </summary>
        public static int MarkTrainTest(List<BreezePca.PointValue> list, int number, bool evenly = false)
        {
            if (list.Count == 0)
            {
                return 0;
            }
            var counter = 0;

            list.Sort((d1, d2) => d1.Value.CompareTo(d2.Value));
            var sample = Math.Min(number, list.Count);
            var min = list[0].Value;
            var diff = (list[list.Count - 1].Value - min) / sample;
            while (counter < sample)
            {
                if (!evenly && diff != 0.0f)
                {
                    var hi = 0;
                    var high = min;
                    for (var i = 0; i < sample && counter < sample; i++)
                    {
                        var mid = i == sample - 1 ? list[list.Count - 1].Value : high + diff;
                        while (hi < list.Count && list[hi].Value < high)
                        {
                            ++hi;
                        }

                        while (hi < list.Count && list[hi].Value <= mid)
                        {
                            var point = list[hi++];
                            if (!point.Train)
                            {
                                ++counter;
                                point.Train = true;
                                break;
                            }
                        }

                        high = mid;
                    }
                }
                else
                {
                    // Evenly spaced ranks with step count/(sample + 1); 10 points with sample 4
                    // give step 2 and mark indices 2, 4, 6 and 8.
                    var skip = list.Count / ((double)sample + 1.0);
                    var i = skip;
                    for (var z = 0; z < sample; z++)
                    {
                        var r = list[(int)i];
                        ++counter;
                        r.Train = true;
                        i = i + skip;
                    }
                }
            }

            // List.Sort is not stable, so the order inside the marked and unmarked groups is not
            // kept.
            list.Sort((d1, d2) => d2.Train.CompareTo(d1.Train));
            return counter;
        }

        /// <summary>
        /// Overwrites the file after creating its folder. Each matrix row becomes one line of
        /// values separated by ';', written in ISO-8859-1 with the writer's default number format,
        /// which follows the current culture.
        /// </summary>
        public static void SaveCsv(Matrix<float> matrix, string file)
        {
            Directory.CreateDirectory(new FileInfo(file).Directory.FullName);
            using (var szwiki1 = new StreamWriter(File.Open(file, FileMode.Create), Encoding.GetEncoding("ISO-8859-1")))
            {
                for (var r = 0; r < matrix.RowCount; r++)
                {
                    for (var c = 0; c < matrix.ColumnCount; c++)
                    {
                        if (c > 0)
                        {
                            szwiki1.Write(";");
                        }

                        szwiki1.Write(matrix[r, c]);
                    }

                    szwiki1.WriteLine("");
                }
            }
        }
    }
}
