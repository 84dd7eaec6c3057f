/*
 * Builds the element-wise mean of several equally sized float matrices, optionally keeping only
 * chosen rows, and can reduce itself to a single mean. Sizes come from the first matrix, so an
 * empty array throws.
 */
namespace Jallavia.Breeze.Api.Util.Raw;

using Jallavia.Breeze.Api.Util.Matrix;

/// <summary>
/// Average float matrix.
/// </summary>
public class AverageFloatMatrix : FloatMatrix
{
    public AverageFloatMatrix(FloatMatrix[] matrixArray) : base(matrixArray[0].Rows, matrixArray[0].Columns)
    {
        foreach (var matrix in matrixArray)
        {
            Addi(matrix);
        }

        Divi(matrixArray.Length);
    }

    /// <summary>
    /// Row i of the result averages row incIdxArray[i] of every input; e.g. incIdxArray {3, 7}
    /// gives two rows taken from source rows 3 and 7.
    /// </summary>
    public AverageFloatMatrix(FloatMatrix[] matrixArray, int[] incIdxArray) : base(incIdxArray.Length, matrixArray[0].Columns)
    {
        foreach (var matrix in matrixArray)
        {
            for (var c = 0; c < matrix.Columns; c++)
            {
                for (var i = 0; i < incIdxArray.Length; i++)
                {
                    Put(i, c, Get(i, c) + matrix.Get(incIdxArray[i], c));
                }
            }
        }

        Divi(matrixArray.Length);
    }

    /// <summary>
    /// Calculates the average
    /// </summary>
    /// <returns></returns>
    public float Average()
    {
        // A double sum limits float rounding; with no cells the result is 0/0, which is NaN.
        double sum = 0;
        for (int column = 0; column < Columns; column++)
        {
            for (int row = 0; row < Rows; row++)
            {
                sum += this[row, column];
            }
        }
        return (float)(sum / (Columns * Rows));
    }
}
