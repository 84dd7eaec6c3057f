/*
 * Accumulates a running mean and covariance of pretreated spectra, block by block, for a PCA-style
 * quantification model. PoolNewFrame registers one model frame and one data frame per chunk, the
 * data frame under the analysis uid, and PreProcessingFrame later fetches it with that same key.
 * ApplyLocal runs the pretreatment modules on a block's matrix. It then feeds each segmented
 * column that is finite and not constant into that block's StreamCov. ComputeMeanAndCovariance
 * merges the per-block accumulators with a pairwise combine step and scales the summed
 * cross-products into a sample covariance. StreamCov holds a count, a mean vector and a flat B×B
 * array of summed cross-products.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

// https://en.wikipedia.org/wiki/Algorithms_for_calculating_variance
// https://doi.org/10.1090/S0025-5718-1962-0158687-2
public class RtQuantificationPcaModelModuleHolder : RtModelModuleHolder
{
    /// <summary>
    /// Supplies the quantification model frames, while the inherited framePool supplies the frames
    /// that carry the pretreated data.
    /// </summary>
    private readonly RtModelFramePool _framePool;
    /// <summary>
    /// One accumulator per block, indexed by BlockInfo.Block; they are only brought together in
    /// ComputeMeanAndCovariance.
    /// </summary>
    private readonly StreamCov[] _streamCovs;

    public RtQuantificationPcaModelModuleHolder(Analyse analyse, IList<IRtModule> pretreatments,
        RtModelParameters modelParameters,
        BandCount bandCount, LineWidth frameColumns, BandNames bandNames, int blocks, int chunks, SegmentationList segmentations)
        : base(analyse, modelParameters, bandCount, frameColumns, bandNames, blocks, segmentations)
    {
        _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames,
            RtModelFrame.ModelFrameType.Quantification, 300);
        // This assigns the inherited pool, whose frames PoolNewFrame adds under Analyse.Uid.
        framePool = new RtFramePoolFixed(bandCount, frameColumns, bandNames, chunks, blocks);
        PreProcessingModules.AddRange(pretreatments);
        _streamCovs = new StreamCov[blocks];
        for (var block = 0; block < blocks; block++)
        {
            _streamCovs[block] = new StreamCov(bandCount.Value);
        }
    }

    protected override RtFrame PreProcessingFrame(RtFrameStack frameStack)
    {
        // Uses the same key that PoolNewFrame adds its frame under, so PoolNewFrame must run first
        // for the chunk.
        return frameStack.GetFrame(Analyse.Uid);
    }

    public override bool RequireAllFrames()
    {
        return false;
    }

    protected internal sealed override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
        BlockInfo blockInfo)
    {
        var block = blockInfo.Block;

        var segmentationBlock = Segmentations.IsWithinSample(in preProcessingFrame, blockInfo.Chunk, blockInfo.Thread,
            block);
        // If no column of this block lies inside the segmentation, the block adds nothing to the
        // statistics.
        if (segmentationBlock.NumberWithin == 0) return;

        var matrix = preProcessingFrame.GetFloatMatrix(block);

        for (var index = 0; index < PreProcessingModules.Count; index++)
        {
            PreProcessingModules[index].Apply(matrix, block);
        }

        blockInfo.ResetSaturated(matrix);

        var rows = matrix.Rows;
        var columns = matrix.Columns;

        var streamCov = _streamCovs[blockInfo.Block];

        // A single scratch spectrum is reused for every column, because Update reads all of it
        // before the next column overwrites it.
        var flatArray = new double[rows];

        for (var column = 0; column < columns; column++)
        {
            if (!segmentationBlock[column]) continue;

            // A column holding any NaN or infinity is skipped as a whole; the partly overwritten
            // scratch array is then left unused.
            var nonFinite = false;
            for (var row = 0; row < rows; row++)
            {
                var f = matrix[row, column];
                if (!float.IsFinite(f))
                {
                    nonFinite = true;
                    break;
                }

                flatArray[row] = f;
            }

            if (nonFinite) continue;

            // A column counts as constant when every row lies within 1e-6 of row 0, for example
            // all rows equal to 0.5. With a single row the loop never runs, so that column is
            // always skipped.
            var nonConstant = false;
            for (var i = 1; i < rows; i++)
            {
                if (Math.Abs(flatArray[i] - flatArray[0]) > 1e-6)
                {
                    nonConstant = true;
                    break;
                }
            }

            if (nonConstant)
            {
                streamCov.Update(flatArray);
            }
        }
    }

    protected internal sealed override IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
        RtModelParameters modelParameter)
    {
        var names = new List<string>();

        foreach (var variable in analyse.PropertyFactors)
        {
            names.Add(analyse.Uid + "_" + variable.Uid);
        }

        return names;
    }

    public sealed override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
    {
        Segmentations.SetFrame(frameStack, chunk);
        frameStack.AddModelFrame(_framePool.Frame(chunk));
        frameStack.AddFrame(Analyse.Uid, framePool.Frame(chunk));
    }

    public override void CleanUp()
    {
        base.CleanUp();
        _framePool.CleanUp();
    }

    public (double[] mean, double[] cov, long n) ComputeMeanAndCovariance()
    {
        // The merge goes into a fresh accumulator, and Combine only reads its argument, so the
        // per-block statistics stay unchanged and this method can be called again.
        var combined = new StreamCov(BandCount.Value);
        var n = _streamCovs.Length;

        for (var i = 0; i < n; i++)
        {
            combined.Combine(_streamCovs[i]);
        }

        // When the merged count is 0 or 1, M2 is left as raw sums and is not scaled.
        combined.NormalizeToCovariance();
        return (combined.Mean, combined.M2, combined.N);
    }

    /// <summary>
    /// Memory layout of covariance matrix here is "column major"
    /// </summary>
    public sealed class StreamCov
    {
        /// <summary>
        /// Number of samples seen; Update and Combine use it as the weight of the current mean.
        /// </summary>
        public long N;

        public readonly int B;
        public readonly double[] Mean;
        /// <summary>
        /// B×B summed products of deviations, stored flat with row i starting at i*B;
        /// NormalizeToCovariance turns it into a covariance.
        /// </summary>
        public readonly double[] M2;

        public StreamCov(int bands)
        {
            // Rejects a band count of zero or less, which would give empty arrays.
            if (bands <= 0) throw new ArgumentOutOfRangeException(nameof(bands));
            B = bands;
            Mean = new double[B];
            M2 = new double[B * B];
            N = 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Update(ReadOnlySpan<double> x)
        {
            // Only the first B entries of x are used, and any extra entries are ignored.
            if (x.Length < B) throw new ArgumentException("Sample length smaller than band count.", nameof(x));

            var b = B;
            // The count is raised before the mean step, so the update divides by the new count.
            // Example with one band, mean 2 and N=1, then x=4: N becomes 2, diff is 2 and the mean
            // becomes 3.
            N++;
            var invN = (double)N;

            const int stackLimit = 1024;

            // Up to 1024 bands, the deltas live on the stack; wider spectra fall back to a heap
            // array.
            Span<double> delta = b <= stackLimit ? stackalloc double[stackLimit].Slice(0, b) : new double[b];

            Span<double> delta2 = b <= stackLimit ? stackalloc double[stackLimit].Slice(0, b) : new double[b];

            // Update Mean and cache Delta for the SIMD pass
            fixed (double* pMean = Mean)
            {
                // delta holds the deviation from the old mean, which the product step below needs.
                for (var i = 0; i < b; i++)
                {
                    var diff = x[i] - pMean[i];
                    delta[i] = diff;

                    // Mean update
                    pMean[i] += diff / invN;
                }
            }

            // Calculate Delta2 (uses the NEW mean)
            // Note: We need to recompute x[i] - Mean[i] because the mean changed above, 
            // or we could have cached the updated mean in a separate span, but reusing x is fine here.
            fixed (double* pMean = Mean)
            {
                // delta2 is the deviation from the updated mean. In the example above it is 4-3=1,
                // so M2 grows by 2*1=2, and 2/(N-1)=2 is the variance of the samples 2 and 4.
                for (var i = 0; i < b; i++)
                {
                    delta2[i] = x[i] - pMean[i];
                }
            }

            fixed (double* pM2 = M2)
            fixed (double* pDelta = &delta.GetPinnableReference())
            fixed (double* pDelta2 = &delta2.GetPinnableReference())
            {
                // The 256-bit path is only taken when at least one full vector of 4 doubles fits
                // in a row.
                var hasAvx = Avx.IsSupported && b >= Vector256<double>.Count;

                for (var i = 0; i < b; i++)
                {
                    var deltaI = pDelta[i]; // delta[i]
                    // A zero deviation adds nothing to row i, so that row is skipped.
                    if (deltaI == 0.0) continue;

                    var rowPtr = pM2 + (long)i * b;

                    if (hasAvx)
                    {
                        var vDeltaI = Vector256.Create(deltaI);
                        var step = Vector256<double>.Count;
                        var j = 0;
                        // The vector loop covers whole groups of 4, and the loop below handles the
                        // rest. For b=10 the vectors cover j=0 and j=4, and entries 8 and 9 are
                        // done one by one.
                        for (; j <= b - step; j += step)
                        {
                            // Load existing M2 and delta2
                            var vM2 = Avx.LoadVector256(rowPtr + j);
                            var vD2 = Avx.LoadVector256(pDelta2 + j);

                            // M2 += deltaI * delta2
                            if (Fma.IsSupported)
                            {
                                // With FMA, the multiply and the add are done in one step as
                                // delta2*deltaI+M2.
                                vM2 = Fma.MultiplyAdd(vD2, vDeltaI, vM2);
                            }
                            else
                            {
                                vM2 = Avx.Add(vM2, Avx.Multiply(vD2, vDeltaI));
                            }

                            Avx.Store(rowPtr + j, vM2);
                        }

                        for (; j < b; j++)
                        {
                            rowPtr[j] += deltaI * pDelta2[j];
                        }
                    }
                    else if (Vector.IsHardwareAccelerated && b >= Vector<double>.Count)
                    {
                        // Fallback using the portable vector width of the platform, with the same
                        // row update and a scalar tail.
                        var vDeltaI = new Vector<double>(deltaI);
                        var step = Vector<double>.Count;
                        var j = 0;
                        for (; j <= b - step; j += step)
                        {
                            // Load existing M2[i, j...] and delta2[j...]
                            var vM2 = new Vector<double>(M2, i * b + j);
                            var vD2 = new Vector<double>(delta2.ToArray(), j);

                            vM2 += vD2 * vDeltaI;

                            vM2.CopyTo(M2, i * b + j);
                        }

                        for (; j < b; j++)
                        {
                            rowPtr[j] += deltaI * pDelta2[j];
                        }
                    }
                    else
                    {
                        // Plain scalar loop used when no vector acceleration applies or b is
                        // smaller than one vector.
                        for (var j = 0; j < b; j++)
                        {
                            rowPtr[j] += deltaI * pDelta2[j];
                        }
                    }
                }
            }
        }

        public unsafe void Combine(StreamCov other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            // An empty argument is ignored before the band check, so its band count is never
            // compared.
            if (other.N == 0) return;
            if (other.B != B) throw new ArgumentException("Band mismatch.", nameof(other));

            // An empty target takes over the other accumulator's count, mean and sums by copying
            // them.
            if (N == 0)
            {
                N = other.N;
                Array.Copy(other.Mean, Mean, B);
                Array.Copy(other.M2, M2, B * B);
                return;
            }

            var nA = N;
            var nB = other.N;
            var nX = nA + nB;

            const int stackLimit = 1024;
            // Difference of the two means per band, used both for the mean shift and for the
            // cross-product correction.
            Span<double> delta = B <= stackLimit ? stackalloc double[stackLimit].Slice(0, B) : new double[B];

            fixed (double* pMean = Mean)
            fixed (double* pOtherMean = other.Mean)
            {
                for (var i = 0; i < B; i++)
                {
                    delta[i] = pOtherMean[i] - pMean[i];
                }

                // The mean moves toward the other mean by that mean's share of the total count.
                // Example: nA=2 with mean 1 and nB=2 with mean 3 give a ratio of 0.5 and a merged
                // mean of 2.
                var ratio = (double)nB / (double)nX;
                for (var i = 0; i < B; i++)
                {
                    pMean[i] += ratio * delta[i];
                }
            }

            // Weight of the outer product of the mean differences; in the example above, 2*2/4=1,
            // so M2 gains 1*2*2=4 on top of both sums.
            var coef = (double)nA * (double)nB / nX;

            fixed (double* pM2 = M2)
            fixed (double* pOtherM2 = other.M2)
            fixed (double* pDelta = &delta.GetPinnableReference())
            {
                var count = B * B;

                for (var i = 0; i < count; i++)
                {
                    // Adds the two sums of cross-products element by element before the correction
                    // for the shift between the means.
                    pM2[i] += pOtherM2[i];
                }

                for (var i = 0; i < B; i++)
                {
                    var dIScaled = pDelta[i] * coef;
                    if (dIScaled == 0.0) continue;

                    var rowPtr = pM2 + i * B;

                    for (var j = 0; j < B; j++)
                    {
                        rowPtr[j] += dIScaled * pDelta[j];
                    }
                }
            }

            // The count is updated last, because the formulas above need the counts from before
            // the merge.
            N = nX;
        }

        public unsafe void NormalizeToCovariance()
        {
            // With one sample or none there is no N-1 divisor, so M2 keeps its raw sums.
            if (N <= 1) return; // Avoid division by zero/negative

            // Divides by N-1, which gives the sample covariance rather than the population
            // covariance.
            var divisor = 1.0 / (N - 1);

            fixed (double* pM2 = M2)
            {
                var total = B * B;
                for (var i = 0; i < total; i++)
                {
                    pM2[i] *= divisor;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Idx(int i, int j) => i * B + j;
    }
}
