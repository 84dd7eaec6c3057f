/*
 * Reuses one Polyfit for each distinct set of x samples and degree, so repeated fits differ only
 * in their y values. A concurrent dictionary holds the cache, so threads can share one manager.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace Jallavia.Breeze.Api.Util.Arc
{
    public sealed class PolyfitManager
    {
        readonly ConcurrentDictionary<int, Polyfit> _cache = new ConcurrentDictionary<int, Polyfit>();

        public void PerformInto(ReadOnlySpan<double> x, ReadOnlySpan<double> y, int degree, Span<double> coeff)
        {
            int hash = ComputeHash(x, degree);

            // Read path: fast TryGetValue
            Polyfit polyfit;

            // On a hit no Polyfit is built. When threads race on a miss, GetOrAdd keeps whichever
            // instance reached the dictionary first.
            if (!_cache.TryGetValue(hash, out polyfit))
            {
                // Write path: only runs when the entry is missing
                polyfit = _cache.GetOrAdd(hash, new Polyfit(x, degree));
            }

            polyfit.PerformInto(y, coeff);
        }

        public double[] Perform(ReadOnlySpan<double> x, ReadOnlySpan<double> y, int degree)
        {
            var coeffs = new double[degree + 1];
            PerformInto(x, y, degree, coeffs);
            return coeffs;
        }

        /// <summary>
        /// Each double is hashed by its raw bits, so 0.0 and -0.0 count as different inputs. Degree
        /// and length are mixed in as well, so the same x values fitted at degree 1 and at degree 2
        /// are hashed as different inputs.
        /// </summary>
        static int ComputeHash(ReadOnlySpan<double> x, int degree)
        {
            HashCode hashCode = default;

            hashCode.Add(degree);
            hashCode.Add(x.Length);

            foreach (var v in x)
            {
                hashCode.Add(BitConverter.DoubleToInt64Bits(v));
            }
            return hashCode.ToHashCode();
        }
    }
}
