using System;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Storage;
using Jallavia.Breeze.Api.Frames;

namespace Jallavia.Breeze.Api.Util.Matrix
{
    /// <summary>
    /// Dense float matrix in column-major order over MathNet's Matrix&lt;float&gt;: element (row, column)
    /// lies at Data[row + column * Rows]. Methods ending in "i" work in place on this matrix.
    /// </summary>
    public class FloatMatrix
    {
        public int Rows;
        public int Columns;

        private Matrix<float> _matrix;
        private float[] _data;

        public FloatMatrix(int rows, int columns) : this(Matrix<float>.Build.Dense(rows, columns))
        {
        }

        /// <summary>
        /// A column vector of the given length.
        /// </summary>
        public FloatMatrix(int length) : this(length, 1)
        {
        }

        /// <summary>
        /// A column vector over the given values (not copied).
        /// </summary>
        public FloatMatrix(float[] columnVector) : this(Matrix<float>.Build.Dense(columnVector.Length, 1, columnVector))
        {
        }

        /// <summary>
        /// Rows of values, each of the same length.
        /// </summary>
        public FloatMatrix(float[][] rows) : this(Matrix<float>.Build.DenseOfRowArrays(rows))
        {
        }

        public FloatMatrix(Matrix<float> matrix)
        {
            Matrix = matrix;
        }

        /// <summary>
        /// A copy of the frame's values: one row per band, one column per pixel.
        /// </summary>
        public FloatMatrix(Frame frame) : this(frame.Rows.Value, frame.Columns.Value)
        {
            for (var column = 0; column < Columns; column++)
            for (var row = 0; row < Rows; row++)
                this[row, column] = frame[row, column];
        }

        /// <summary>
        /// A frame with the matrix's values: one band per row, one pixel per column.
        /// </summary>
        public FloatFrame ToFrame()
        {
            var frame = new FloatFrame(Rows, Columns);
            for (var column = 0; column < Columns; column++)
            for (var row = 0; row < Rows; row++)
                frame[row, column] = this[row, column];
            return frame;
        }

        /// <summary>
        /// The Moore-Penrose pseudo-inverse as a new matrix.
        /// </summary>
        public FloatMatrix Pinv() => new(_matrix.PseudoInverse());

        public Matrix<float> Matrix
        {
            get => _matrix;
            set
            {
                // Dense column-major storage is what Data exposes, so any other storage is copied.
                _matrix = value.Storage is DenseColumnMajorMatrixStorage<float> ? value : Matrix<float>.Build.DenseOfMatrix(value);
                _data = ((DenseColumnMajorMatrixStorage<float>)_matrix.Storage).Data;
                Rows = _matrix.RowCount;
                Columns = _matrix.ColumnCount;
            }
        }

        public float[] Data => _data;

        public long Length => (long)Rows * Columns;

        public int MatrixArea => Rows * Columns;

        public float this[int row, int column]
        {
            get => _data[row + column * Rows];
            set => _data[row + column * Rows] = value;
        }

        public float this[int index]
        {
            get => _data[index];
            set => _data[index] = value;
        }

        public float Get(int row, int column) => _data[row + column * Rows];

        public float Get(int index) => _data[index];

        public void Put(int row, int column, float value) => _data[row + column * Rows] = value;

        public void Put(int index, float value) => _data[index] = value;

        public FloatMatrix Fill(float value)
        {
            Array.Fill(_data, value);
            return this;
        }

        /// <summary>
        /// Copies the other matrix's values (same number of elements) into this one.
        /// </summary>
        public FloatMatrix CopyFrom(FloatMatrix other)
        {
            Array.Copy(other._data, _data, Math.Min(other._data.Length, _data.Length));
            return this;
        }

        public FloatMatrix GetColumn(int column) => new(Matrix<float>.Build.DenseOfColumnVectors(_matrix.Column(column)));

        public FloatMatrix Transpose() => new(_matrix.Transpose());

        public FloatMatrix Addi(FloatMatrix other)
        {
            var data = other._data;
            for (var i = 0; i < _data.Length; i++) _data[i] += data[i];
            return this;
        }

        public FloatMatrix Subi(FloatMatrix other)
        {
            var data = other._data;
            for (var i = 0; i < _data.Length; i++) _data[i] -= data[i];
            return this;
        }

        public FloatMatrix Divi(float value)
        {
            for (var i = 0; i < _data.Length; i++) _data[i] /= value;
            return this;
        }

        public FloatMatrix Divi(FloatMatrix other)
        {
            var data = other._data;
            for (var i = 0; i < _data.Length; i++) _data[i] /= data[i];
            return this;
        }

        /// <summary>
        /// The matrix product this × other as a new matrix.
        /// </summary>
        public FloatMatrix Mmul(FloatMatrix other) => new(_matrix * other._matrix);

        /// <summary>
        /// Writes the matrix product this × other into result.
        /// </summary>
        public FloatMatrix Mmuli(FloatMatrix other, FloatMatrix result)
        {
            _matrix.Multiply(other._matrix, result._matrix);
            return result;
        }

        /// <summary>
        /// Adds the column vector (one value per row) to every column.
        /// </summary>
        public FloatMatrix AddiColumnVector(FloatMatrix columnVector)
        {
            var vector = columnVector._data;
            for (int c = 0, i = 0; c < Columns; c++)
            for (var r = 0; r < Rows; r++, i++)
                _data[i] += vector[r];
            return this;
        }

        /// <summary>
        /// Multiplies every column element-wise by the column vector (one value per row).
        /// </summary>
        public FloatMatrix MuliColumnVector(FloatMatrix columnVector)
        {
            var vector = columnVector._data;
            for (int c = 0, i = 0; c < Columns; c++)
            for (var r = 0; r < Rows; r++, i++)
                _data[i] *= vector[r];
            return this;
        }

        /// <summary>
        /// A new matrix with every column divided element-wise by the column vector.
        /// </summary>
        public FloatMatrix DivColumnVector(FloatMatrix columnVector)
        {
            var result = new FloatMatrix(Rows, Columns).CopyFrom(this);
            var vector = columnVector._data;
            for (int c = 0, i = 0; c < Columns; c++)
            for (var r = 0; r < Rows; r++, i++)
                result._data[i] /= vector[r];
            return result;
        }

        /// <summary>
        /// The mean of each row, as a column vector.
        /// </summary>
        public FloatMatrix RowMeans()
        {
            var result = new FloatMatrix(Rows);
            for (int c = 0, i = 0; c < Columns; c++)
            for (var r = 0; r < Rows; r++, i++)
                result._data[r] += _data[i];
            if (Columns > 0) result.Divi(Columns);
            return result;
        }

        public float Max()
        {
            var max = float.NegativeInfinity;
            foreach (var value in _data)
            {
                if (value > max) max = value;
            }
            return max;
        }

        /// <summary>
        /// Drops the values; the matrix is empty afterwards.
        /// </summary>
        public void CleanUp()
        {
            Matrix = Matrix<float>.Build.Dense(0, 0);
        }
    }
}
