/*
 * Crops incoming spectra to configured wavelength ranges and separates each spectrum into a
 * weighted sum of reference spectra plus a polynomial baseline. The first loaded sample fixes the
 * wavelength grid: the references are resampled onto it as the columns of E, an m-column
 * polynomial basis Λ is built over the first range, and P = I − ΛΛ⁺ removes that basis. UnMix
 * projects the spectra with P and passes P·E to the chosen solver. It then fits the baseline on
 * the residual and scores each spectrum with R². Each output column holds abundances, then m
 * baseline coefficients, then one R² row. LoadSample or MakeCsumMatrices must run before UnMix.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Single;
using MathNet.Numerics.LinearAlgebra.Single.Solvers;
using Jallavia.Breeze.Api.Entry.Analyses;
using static Jallavia.Breeze.Api.RealTime.Holder.SegmentationList;
using Jallavia.Breeze.Api.RealTime.Unmixing.SumToOne;

namespace Jallavia.Breeze.Api.RealTime.Unmixing
{
    public class ConstrainedSpectralUnmixer
    {
        private Sample? _sample;
        private readonly List<Sample.WavelengthRegion> _ranges;
        private readonly List<Reference> _referenceList;
        private readonly IConstrainedSpectralUnmixerMethod _method;
        /// <summary>
        /// Number of polynomial baseline columns. Zero turns the baseline off, so P becomes the
        /// identity and no baseline rows are written.
        /// </summary>
        private readonly int _m;
        private float[] _wavelength;
        private int _nWl;
        private int _nEndMembers;
        private Matrix<float> _lambda;
        private Matrix<float> _lambdaplus;
        private Matrix<float> _p;
        private Matrix<float> _e;
        private Matrix<float> _eTilde;
        /// <summary>
        /// The matrices are built from the first sample only, so later samples are expected to
        /// share its cropped wavelength grid.
        /// </summary>
        private bool _firstSample;
        /// <summary>
        /// Holds one buffer set per block index. The array length is fixed by the constructor's
        /// blocks argument, so block numbers passed to UnMix must be below it.
        /// </summary>
        private TempClass[] _tempClass;

        public ConstrainedSpectralUnmixer(List<Reference> referenceList, int m, int method, List<Sample.WavelengthRegion> ranges, int maxiter, float tol, int blocks = 1)
        {
            _referenceList = referenceList;
            _m = m;
            // 0 selects non-negative least squares with the given iteration limit and tolerance, 1
            // selects sum-to-one least squares, and any other value throws.
            _method = method switch
            {
                0 => new NonNegativeLeastSquares(maxiter, tol),
                1 => new SumToOneLeastSquares(),
                _ => throw new ArgumentException("No such method")
            };
            _ranges = ranges;
            _firstSample = true;
            _tempClass =  new TempClass[blocks];
        }

        public Sample LoadSample(Sample inSample)
        {
            _sample = inSample.Crop(_ranges);
            // On later calls the cached E, Λ and P are reused even if the cropped wavelengths
            // differ.
            if (_firstSample)
            {
                MakeCsumMatrices(_sample.wavelength);
                _firstSample = false;
            }
            return _sample;
        }

        public void MakeCsumMatrices(float[] wavelength)
        {
            _wavelength = wavelength;
            _nWl = _wavelength.Length;
            // LoadReferences reads _wavelength and _nWl, so both must be set before this call.
            LoadReferences();
            var a = new float[_nWl];
            // a rescales each wavelength to (max − wl)/(max − min) over the first range only. For
            // example, with 460:980, 980 maps to 0, 460 maps to 1 and 720 maps to 0.5.
            var (min, max) = _ranges[0];
            var d = max - min;
            for (var pt = 0; pt < _nWl; pt++)
            {
                a[pt] = (max - _wavelength[pt]) / d;
            }


            if (_m > 0)
            {
                // Column 0 stays all ones, and column k holds a^k. For m = 3 the columns are [1,
                // a, a²].
                _lambda = CreateMatrix.Dense<float>(_nWl, _m, 1);
                for (var order = 1; order < _m; order++)
                {
                    var dom = CreateVector.DenseOfArray(a).PointwisePower(order);
                    _lambda.SetColumn(order, dom);
                }

                // Λ⁺ = (ΛᵀΛ)⁺Λᵀ gives least-squares baseline coefficients for any spectrum. P = I
                // − ΛΛ⁺ subtracts the part that lies in the span of the baseline.
                _lambdaplus = (_lambda.Transpose() * _lambda).PseudoInverse() * _lambda.Transpose();
                _p = CreateMatrix.DenseIdentity<float>(_nWl) - _lambda * _lambdaplus;
            }
            else
            {
                _p = CreateMatrix.DenseIdentity<float>(_nWl);
            }
            // The references are projected with the same P as the spectra, so the solver fits the
            // two in the same baseline-free space. The non-negative solver is primed once here
            // because Initialize depends only on Ẽ.
            _eTilde = _p * _e;
            if(_method is NonNegativeLeastSquares nonNegativeLeastSquares)
            {
                nonNegativeLeastSquares.Initialize(_eTilde);
            }
        }

        private void LoadReferences()
        {
            _nEndMembers = _referenceList.Count;
            // One row per wavelength and one column per reference, in reference-list order.
            _e = CreateMatrix.Dense<float>(_nWl, _nEndMembers);
            var i = new LinearResampler();
            for (var p = 0; p < _nEndMembers; p++)
            {
                var reference = _referenceList[p];
                // Each reference is linearly resampled onto the sample grid, and its Data is then
                // read as _nWl values.
                reference.Interpolate(_wavelength, i);

                for (var pt = 0; pt < _nWl; pt++)
                {
                    _e[pt, p] = reference.Data[pt];
                }
            }
        }

        public Matrix<float> UnMix(Matrix<float> s)
        {
            // One extra row always holds R², even when m is 0. For example, 3 references with m =
            // 2 give 6 rows.
            var resultRows = _nEndMembers + _m + 1;
            var result = Matrix<float>.Build.Dense(resultRows, s.ColumnCount);
            return UnMix(s, result,0);
        }

        public Matrix<float> UnMix(Matrix<float> s, Matrix<float> result,int block,SegmentationBlock? segBlock=null)
        {
            // Buffers are sized from the first s seen for this block and reused on every later
            // call with that block.
            _tempClass[block] ??= new TempClass(s.RowCount, s.ColumnCount, _referenceList.Count);
            var tempClass = _tempClass[block];

            if (_m > 0)
                _p.Multiply(s, tempClass.STilde);
            else
                s.CopyTo(tempClass.STilde);

            // A has one row per reference and one column per input spectrum.
            var a = _method.UnMixFrame(_eTilde, tempClass,segBlock).A;

            // The reconstruction uses the unprojected E, so E·A is compared with raw rather than
            // projected spectra.
            _e.Multiply(a, tempClass.EmulA);
            s.Subtract(tempClass.EmulA, tempClass.SsubEmulA);

            if (_m == 0)
                s.CopyTo(tempClass.SCorrected);
            else
            {
                // The baseline coefficients c = Λ⁺(s − E·A) are fitted to what the references
                // leave unexplained. SCorrected = s − Λ·c is the spectrum with that baseline
                // removed.
                var c = _lambdaplus * tempClass.SsubEmulA;
                _lambda.Multiply(c, tempClass.LamdAmulB);
                s.Subtract(tempClass.LamdAmulB, tempClass.SCorrected);
            }


            var emulA = tempClass.EmulA;
            var sCorrected1 = tempClass.SCorrected;
            // SDiff becomes the elementwise square of (SCorrected − E·A), and its column sums give
            // the residual sum of squares.
            sCorrected1.Subtract(emulA, tempClass.SDiff);
            var sDiff = tempClass.SDiff;
            sDiff.PointwiseMultiply(sDiff, sDiff);
            var sCorrectedMeansVector = tempClass.SCorrectedMeansVector;
            ComputeColumnSums(sCorrected1,sCorrectedMeansVector);
            sCorrectedMeansVector.Divide(sCorrected1.RowCount, sCorrectedMeansVector);

            // Subtract each column's mean directly in the column-major storage
            var correctedData = ((MathNet.Numerics.LinearAlgebra.Storage.DenseColumnMajorMatrixStorage<float>)sCorrected1.Storage).Data;
            // The column means are subtracted in place in the dense column-major array, walking
            // each column's contiguous rows. This overwrites the SCorrected buffer, which no later
            // step reads before the next call refills it.
            var correctedCols = sCorrected1.ColumnCount;
            var correctedRows = sCorrected1.RowCount;
            var index = 0;
            for (var col = 0; col < correctedCols; col++)
            {
                var mean = sCorrectedMeansVector[col];
                for (var row = 0; row < correctedRows; row++, index++)
                    correctedData[index] -= mean;
            }
            // After centering, the squares of SCorrected sum to the total sum of squares per
            // column.
            sCorrected1.PointwiseMultiply(sCorrected1, sCorrected1);

            var ssTotVector = tempClass.SsTotVector;
            ComputeColumnSums(sCorrected1, ssTotVector);
            var ssResVector = tempClass.SsResVector;
            ComputeColumnSums(sDiff, ssResVector);
            // R² = 1 − SS_res/SS_tot, computed in place. For example, SS_res = 2 and SS_tot = 8
            // give 0.75. A column whose corrected values are all equal has SS_tot = 0, and float
            // division then yields infinity or NaN.
            ssResVector.PointwiseDivide(ssTotVector, ssResVector);
            ssResVector.Multiply(-1, ssResVector);
            ssResVector.Add(1, ssResVector);
            // A fills rows from 0, the baseline coefficients follow at row nEndMembers, and R²
            // goes in the last row.
            Concat(a, result,0);
            if (_m > 0)
            {
                // This recomputes the same Λ⁺(s − E·A) product as c above.
                var vector = _lambdaplus * tempClass.SsubEmulA;
                Concat(vector, result, a.RowCount);
                Concat(ssResVector, result, a.RowCount + vector.RowCount);
            }
            else
            {
                Concat(ssResVector, result, a.RowCount);
            }

            return result;
        }

        public static void Concat(Matrix<float> a, Matrix<float> b, int offset)
        {
            // Copies a into b from row offset. Rows that would fall past the end of b are dropped,
            // and only the smaller column count is copied.
            var min = Math.Min(a.RowCount, b.RowCount - offset);
            var num2 = Math.Min(a.ColumnCount, b.ColumnCount);

            for (var j = 0; j < num2; j++)
            {
                for (var i = 0; i < min; i++)
                    b[i + offset, j] = a[i, j];
            }
        }

        private static void Concat(Vector<float> a, Matrix<float> b, int offset)
        {
            // Writes a single row of b, so a needs at least one entry per column of b.
            for(var col = 0; col < b.ColumnCount; col++)
            {
                b[offset, col] = a[col];
            }
        }

        /// <summary>
        /// Requires dense column-major storage, since the cast below throws for any other storage
        /// type. Each column is summed in SIMD chunks of Vector&lt;float&gt;.Count values, reduced
        /// across lanes, and then finished with a scalar tail loop.
        /// </summary>
        private static void ComputeColumnSums(Matrix<float>matrix, Vector<float> result)
        {
            var numRows = matrix.RowCount;
            var numCols = matrix.ColumnCount;


            // MathNet's DenseColumnMajorMatrixStorage stores data in column-major order
            // To access matrix[i,j], we use array[j * numRows + i] where i = row, j = column
            var data = ((MathNet.Numerics.LinearAlgebra.Storage.DenseColumnMajorMatrixStorage<float>)matrix.Storage).Data;
            var vectorSize = System.Numerics.Vector<float>.Count;

            for (int col = 0; col < numCols; col++)
            {
                int colOffset = col * numRows;
                System.Numerics.Vector<float> accVector = System.Numerics.Vector<float>.Zero;
                int row = 0;

                // With 10 rows and 8 lanes, rows 0–7 are summed as one vector and rows 8–9 by the
                // tail loop. With fewer rows than lanes this loop is skipped entirely.
                for (; row <= numRows - vectorSize; row += vectorSize)
                {
                    var vec = new System.Numerics.Vector<float>(data, colOffset + row);
                    accVector += vec;
                }

                float sum = 0f;
                for (int v = 0; v < vectorSize; v++)
                    sum += accVector[v];

                for (; row < numRows; row++)
                    sum += data[colOffset + row];

                result[col] = sum;
            }
        }
        /// <summary>
        /// The reference list is stored by reference, so clearing it here also empties the list the
        /// caller passed to the constructor.
        /// </summary>
        public void CleanUp()
        {
            _sample?.CleanUp();
            _referenceList.ForEach(r => r.CleanUp());
            _referenceList.Clear();
            _wavelength = null;
            _lambda = null;
            _lambdaplus = null;
            _p = null;
            _e = null;
            _eTilde = null;
            _method.CleanUp();
            if(_tempClass != null)
            {
                foreach (var tempClass in _tempClass)
                {
                    tempClass?.CleanUp();
                }
                _tempClass = null;
            }
        }

        /// <summary>
        /// Scratch buffers for one block. The matrices match s (wavelengths × spectra), except A,
        /// which is references × spectra. Each vector has one entry per spectrum.
        /// </summary>
        public class TempClass
        {
            public Matrix<float> STilde;
            public Matrix<float> SDiff;
            public Matrix<float> A;
            public Matrix<float> EmulA;
            public Matrix<float> SsubEmulA;
            public Matrix<float> LamdAmulB;
            public Matrix<float> SCorrected;
            public Vector<float> SCorrectedMeansVector;
            public Vector<float> SsTotVector;
            public Vector<float> SsResVector;

            public TempClass(int rowCount,int columnCount, int referenceCount)
            {
                STilde = CreateMatrix.Dense<float>(rowCount, columnCount);
                SDiff = CreateMatrix.Dense<float>(rowCount, columnCount);
                A = Matrix<float>.Build.Dense(referenceCount,columnCount);
                EmulA = CreateMatrix.Dense<float>(rowCount, columnCount);
                SsubEmulA = CreateMatrix.Dense<float>(rowCount, columnCount);
                LamdAmulB = CreateMatrix.Dense<float>(rowCount, columnCount);
                SCorrected = CreateMatrix.Dense<float>(rowCount, columnCount);
                SCorrectedMeansVector = CreateVector.Dense<float>(columnCount);
                SsTotVector = CreateVector.Dense<float>(columnCount);
                SsResVector = CreateVector.Dense<float>(columnCount);
            }

            public void CleanUp()
            {
                STilde = null;
                SDiff = null;
                A = null;
                EmulA = null;
                SsubEmulA = null;
                LamdAmulB = null;
                SCorrected = null;
                SCorrectedMeansVector = null;
                SsTotVector = null;
                SsResVector = null;
            }
        }

        /// <summary>
        /// Solver contract. Initialize receives the projected reference matrix, and the output of
        /// UnMixFrame exposes the abundance matrix A.
        /// </summary>
        public interface IConstrainedSpectralUnmixerMethod
        {
            void Initialize(Matrix<float> z);
            NonNegativeLeastSquares.AnalysisOutput UnMixFrame(Matrix<float> eTilde, TempClass tempClass, SegmentationBlock? segBlock);
            void CleanUp();
        }
    }
}
