using System;
using System.Numerics.Tensors;

namespace Jallavia.Breeze.Api.RealTime.Unmixing
{
    public class GaussianResampler : IResampler
    {
        private static readonly float SQRT_PI = MathF.Sqrt(MathF.PI);

        /// <summary>
        /// Converts a full width at half maximum (FWHM) to the Gaussian function's width parameter sigma.
        /// The relationship is FWHM = sigma * (2 * Sqrt(2 * Ln(2))).
        /// </summary>
        private const double FWHMTOSIGMA = 0.42466090014401;

        /// <summary>
        /// Each output point is a normalised Gaussian-weighted average of all the input points. The
        /// FWHM equals the local spacing of the output wavelengths.
        /// </summary>
        public float[] Resample(float[] inputData, float[] wl, float[] resampledWl)
        {
            var resampledData = new float[resampledWl.Length];

            // Calculate default FWHM
            var fwhms = CalculateFWHMFromPositionUnit(resampledWl, 1);

            // created a matrix of weights
            var allWeights = Create2dMatrix(resampledWl.Length, wl.Length, 0);

            // Fewer than two output positions gives an empty FWHM array. The length check then
            // fails, and this throws.
            if (!GaussianDistribution(wl, resampledWl, fwhms, allWeights))
            {
                throw new InvalidOperationException("Cannot calculate Gaussian weights");
            }

            if (!GaussianResample(inputData, allWeights, resampledData))
            {
                throw new InvalidOperationException("Cannot do Gaussian resampling");
            }

            return resampledData;
        }

        private static float[][] Create2dMatrix(int numRow, int numCol, float filledValue)
        {
            var matrix = new float[numRow][];
            for (var row = 0; row < numRow; row++)
            {
                matrix[row] = new float[numCol];
                for (var col = 0; col < numCol; col++)
                {
                    matrix[row][col] = filledValue;
                }
            }
            return matrix;
        }

        private static bool GaussianDistribution(float[] inputPositions, float mu, float fwhm, float[] weights)
        {
            // 1.0E-10 guards against zero
            // https://en.wikipedia.org/wiki/Gaussian_function

            // sigma = FWHM / (2 * Sqrt(2 * Ln(2)))
            var sigma = (float)(fwhm * FWHMTOSIGMA + 1e-10);

            // fill temporary array
            var sum = 0f;
            var twoSigmaSquare = 1 / (2 * sigma * sigma);
            var divideByRootTwoPiSigma = 1 / (sigma * SQRT_PI);

            for (var col = 0; col < inputPositions.Length; col++)
            {
                // X_i - mu
                var xmu = inputPositions[col] - mu;

                // The exp part is
                // Math.exp(-(X_i - mu) * (X_i - mu) / (2 * sigma * sigma))
                weights[col] = MathF.Exp(-xmu * xmu * twoSigmaSquare) * divideByRootTwoPiSigma;
                sum += weights[col];
            }

            // A zero sum means every weight underflowed, because the point lies too far from all
            // inputs relative to sigma. Normalising would then divide by zero.
            if (sum == 0)
            {
                return false;
            }

            // After normalisation the weights sum to 1, so the output keeps the input's level and
            // the 1/(sigma·√π) factor has no effect on the result.
            var invSum = 1 / sum;
            // Normalise
            for (var col = 0; col < weights.Length; col++)
            {
                weights[col] *= invSum;
            }

            return true;
        }

        // Overload with FWHMS by each resampled positions
        private static bool GaussianDistribution(float[] inputPositions, float[] resampledPositions, float[] FWHMs, float[][] allWeights)
        {
            if (resampledPositions.Length != FWHMs.Length)
            {
                return false;
            }

            // Each row writes only its own weight array, so the rows can run in parallel. A
            // failure inside one row surfaces from Parallel.For as an AggregateException.
            System.Threading.Tasks.Parallel.For(0, resampledPositions.Length, row => 
            {
                var mu = resampledPositions[row];
                var fwhm = FWHMs[row];

                if (!GaussianDistribution(inputPositions, mu, fwhm, allWeights[row]))
                {
                    throw new InvalidOperationException("Cannot calculate Gaussian weights for all positions");
                }
            });

            return true;
        }

        // Calculates the resampled spectrum one by one
        private static bool GaussianResample(float[] inputData, float[][] allWeights, float[] resampledData)
        {
            // Assert every input to be valid
            // allWeights is empty if interpolation is not activated
            if (allWeights.Length == 0 || inputData.Length == 0) 
            {
                return false;
            }

            if (allWeights[0].Length != inputData.Length)
            {
                return false;
            }

            System.Threading.Tasks.Parallel.For(0, resampledData.Length, pos =>
            {
                var sum = 0f;
                for (var col = 0; col < inputData.Length; col++)
                {
                    sum += inputData[col] * allWeights[pos][col];
                }

                resampledData[pos] = sum;
            });

            return true;
        }

        /// <summary>
        /// Calculates the FWHM at each position as a multiple of the local pixel size.
        /// </summary>
        /// <param name="positions">The spectrum's positions.</param>
        /// <param name="fwhmPixelSize">The unitary FWHM,
        /// i.e. the size of the FWHM in unit of pixel size.</param>
        /// <returns>The FWHM at each position.</returns>
        private static float[] CalculateFWHMFromPositionUnit(float[] positions, float fwhmPixelSize)
        {
            var pixelSize = CalculatePixelSize(positions);
            var fwhms = new float[pixelSize.Length];
            for (var i = 0; i < pixelSize.Length; i++)
            {
                fwhms[i] = pixelSize[i] * fwhmPixelSize;
            }
            return fwhms;
        }

        /// <summary>
        /// Given the spectrum's positions, we calculate
        /// the pixel size at each position.
        /// </summary>
        /// <param name="positions">The spectrum's positions.</param>
        /// <returns>The pixel sizes, or an empty array if there are fewer than two positions.</returns>
        private static float[] CalculatePixelSize(float[] positions)
        {
            if (positions.Length < 2)
            {
                return [];
            }

            var pixelSize = new float[positions.Length];

            pixelSize[0] = Math.Abs(positions[1] - positions[0]);
            for (var i = 1; i < positions.Length - 1; i++)
            {
                // Interior spacing is half the distance between neighbours. For positions 400, 402
                // and 406, the middle spacing is 3, while the two ends use one-sided gaps of 2 and
                // 4.
                pixelSize[i] = Math.Abs((positions[i + 1] - positions[i - 1]) / 2);
            }

            pixelSize[positions.Length - 1] = Math.Abs(positions[positions.Length - 1]
                    - positions[positions.Length - 2]);

            return pixelSize;
        }
    }
}
