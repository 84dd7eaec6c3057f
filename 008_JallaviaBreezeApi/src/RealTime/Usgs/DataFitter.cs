/*
 * Provides the numeric steps for comparing continuum-removed spectra: a correlation fit between
 * two arrays, a linear rescaling that keeps the value 1 fixed, and a depth estimate refined by a
 * quadratic through the deepest point and its two neighbours. The methods share no state; the
 * quadratic fit comes from the manager passed in.
 */
using System;
using System.Runtime.CompilerServices;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.RealTime.Usgs;
using static Jallavia.Breeze.Api.RealTime.Holder.Method.RtUsgsModuleHolder;
using static Jallavia.Breeze.Api.RealTime.RtModelParameters;
using UnmixingGaussianResampler = Jallavia.Breeze.Api.RealTime.Unmixing.GaussianResampler;
using ReferenceHelper = Jallavia.Breeze.Api.RealTime.Unmixing.ReferenceHelper;
using UnmixingReference = Jallavia.Breeze.Api.RealTime.Unmixing.Reference;

namespace Jallavia.Breeze.Api.RealTime.Usgs
{
    public static class DataFitter
    {
        /// <summary>
        /// Returns the squared Pearson correlation, skipping any pair where either value lies
        /// outside ±1e10. The sums stay undivided by the count, which cancels in the ratios. Fewer
        /// than two kept pairs, a non-positive covariance or a non-positive variance product give
        /// (0, 0), so anti-correlated spectra score zero. sum1 replaces r1's sum only when no pair
        /// was skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static (float r2, float rmse) CalculateRSquare(ReadOnlySpan<float> r1, ReadOnlySpan<float> r2, float sum1)
        {
            int len = r1.Length;
            int validCount = 0;
            float r1Sum = 0f;
            float r2Sum = 0f;
            float cross = 0f;
            float r1Sq = 0f;
            float r2Sq = 0f;

            for (int i = 0; i < len; i++)
            {
                float v1 = r1[i];
                float v2 = r2[i];
                if (v1 < -1e10f || v1 > 1e10f || v2 < -1e10f || v2 > 1e10f)
                    continue;

                validCount++;
                r1Sum += v1;
                r2Sum += v2;
                cross += v1 * v2;
                r1Sq += v1 * v1;
                r2Sq += v2 * v2;
            }

            if (validCount < 2)
                return (0f, 0f);

            if (validCount == len) r1Sum = sum1;

            float ivc = 1f / validCount;
            float covar = cross - r1Sum * r2Sum * ivc;
            if (covar <= 0f) return (0f, 0f);

            float var1 = r1Sq - r1Sum * r1Sum * ivc;
            float var2 = r2Sq - r2Sum * r2Sum * ivc;
            if (var1 * var2 <= 0f) return (0f, 0f);

            // evarRatio is the slope b of r2 regressed on r1. The second result, (1 − b)/b, is the
            // sf for which ScaleData's slope 1/(1 + sf) equals b; for example, b = 0.5 gives sf =
            // 1.
            float evarRatio = covar / var1;
            float rr = covar / var2;

            return (evarRatio * rr, evarRatio != 0f ? (1f - evarRatio) / evarRatio : -1f);
        }

        /// <summary>
        /// Maps each value v to (v + sf)/(1 + sf) in a new vector, so 1 stays 1 and depths below 1
        /// shrink by 1/(1 + sf). For example, sf = 1 turns 0.6 into 0.8.
        /// </summary>
        public static Vector<float> ScaleDataUsingLinearRegression(Vector<float> r1, float sfR1)
        {
            Vector<float> ro = r1.Add(sfR1);
            ro.Divide(1 + sfR1, ro);

            return ro;
        }

        /// <summary>
        /// Same mapping as above. output must be at least as long as input, and it may be the same
        /// span, because each element is read just before its own write.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ScaleDataInPlace(ReadOnlySpan<float> input, Span<float> output, float sfR1)
        {
            int count = input.Length;
            float inv = 1f / (1f + sfR1);
            for (int i = 0; i < count; i++)
                output[i] = (input[i] + sfR1) * inv;
        }

        //A quadratic equation is calculated around the global minimum and the three points around the minimum
        //(this is the positioning of the minimum and its two neighbors). The global minimum of this quadratic fit
        //is assumed to be the minimum depth of the continuum removed reflectance.
        public static float CalculateMinimumDepthAfterQuadraticFitting(ReadOnlySpan<float> continuumRemoved, float[] continuumWavelengths, UsgsManager usgsManager)
        {
            var (minimumDepth, minimumPos) = CalculateMinimumDepthAndPosFromContinuumRemoved(continuumRemoved);
            // The found position is 1-based, so subtracting one gives the array index. A minimum
            // at the first or last element lacks a neighbour and returns the unrefined depth. For
            // example, [1.0, 0.8, 0.7, 0.9] gives position 3, index 2, and a fit over indices 1 to
            // 3.
            int pos = minimumPos - 1;
            if (pos - 1 < 0 || pos + 1 >= continuumRemoved.Length)
                return minimumDepth;

            var x = continuumWavelengths[pos - 1];
            var y = continuumRemoved[pos];
            var z = continuumRemoved[pos - 1];

            var x1 = continuumWavelengths[pos];

            var x2 = continuumWavelengths[pos + 1];
            var y2 = continuumRemoved[pos + 1];

            Span<double> wavelengths = stackalloc double[3] { x, x1, x2 };
            Span<double> values = stackalloc double[3] { z, y, y2 };
            Span<double> coefficients = stackalloc double[3];
            usgsManager.PolyfitManager.PerformInto(wavelengths, values, 2, coefficients);

            // Takes the vertex of c0 + c1·x + c2·x²; the refined depth is 1 minus the fitted value
            // there.
            var xx = -coefficients[1] / (2 * coefficients[2]);
            var yy = xx * xx * coefficients[2] + xx * coefficients[1] + coefficients[0];
            return (float)(1 - yy);
        }

        //B(k’) is location of spectral continuum minimum -> Finds the minimum
        //based on how far the value is from 1.0. Preparation for the quadratic.
        private static (float depth, int position) CalculateMinimumDepthAndPosFromContinuumRemoved(ReadOnlySpan<float> continuumValues)
        {
            // Picks the largest |1 − value| but keeps the signed depth 1 − value. Later ties win
            // because the test is >=, positions count from 1, and an empty span returns (0, 0).
            float depth = 0;
            int position = 0;
            float maxAbsDepth = 0;
            bool first = true;
            int pos = 1;

            for (int j = 0, i = continuumValues.Length; j < i; ++j)
            {
                float value = continuumValues[j];
                float currentDepth = 1 - value;
                float absDepth = Math.Abs(currentDepth);
                if (first)
                {
                    maxAbsDepth = absDepth;
                    first = false;
                }

                if (absDepth >= maxAbsDepth)
                {
                    maxAbsDepth = absDepth;
                    depth = currentDepth;
                    position = pos;
                }

                ++pos;
            }

            return (depth, position);
        }
    }
}
