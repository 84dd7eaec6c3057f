/*
 * Solves non-negative least squares for each spectrum, finding abundances d ≥ 0 that minimise ‖x −
 * Z·d‖ with an active-set method over end members. Initialize must run first: it caches Zᵀ, ZᵀZ
 * and a pseudo-inverse of ZᵀZ for every non-empty subset of end members, keyed by bitmask. Apply
 * then adds the most promising end member to the positive set P on each pass. UpdateS solves the
 * least-squares problem on P using the cached inverse, and an inner loop steps back whenever a
 * component would turn negative. UnMixFrame runs Apply on each selected column of a frame. Scratch
 * vectors come from a per-thread cache so concurrent threads do not share buffers.
 */
using System.Buffers;
using MathNet.Numerics.LinearAlgebra;
using NLog;
using Jallavia.Breeze.Api.Util.Performance;

namespace Jallavia.Breeze.Api.RealTime.Unmixing;

using static ConstrainedSpectralUnmixer;

#region NNLS


public class NonNegativeLeastSquares : IConstrainedSpectralUnmixerMethod
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Zᵀ and ZᵀZ are stored by Initialize and used by Apply in place of its own Z argument, whose
    /// column count is the only part Apply reads.
    /// </summary>
    private Matrix<float> _zTr;
    private Matrix<float> _zCross;
    private bool _threadLocalCacheIsDisposed;

    /// <summary>
    /// An entry of s counts as negative for the step length only below this value, so tiny rounding
    /// negatives do not shorten the step.
    /// </summary>
    private const float SMinValue = -1e-5f;

    // Use local caches for zCrossInv vectors and matrices
    private Dictionary<int, Matrix<float>> _zCrossInv = [];
    /// <summary>
    /// Scratch vectors are keyed by name, then by length, per thread; trackAllValues is true so
    /// DisposeCache can enumerate every thread's dictionary.
    /// </summary>
    private readonly ThreadLocal<Dictionary<string, Dictionary<int, Vector<float>>>> _threadLocalCache = new(() => new(), true);

    private readonly int _maxIter;
    private readonly float _tolerance;

    public NonNegativeLeastSquares(int maxIter, float tolerance)
    {
        _maxIter = maxIter;
        _tolerance = tolerance;
        // Only the tolerance is range checked; maxIter is stored as given.
        if (_tolerance < 0)
            throw new ArgumentOutOfRangeException(nameof(tolerance), "The tolerance must be greater than or equal to 0.");
    }
    
    public void Initialize(Matrix<float> Z) 
    {
        _zTr = Z.Transpose();
        _zCross = _zTr * Z;
        var numEndMembers = _zCross.RowCount;
        
        // Each bit j of a subset index marks end member j as included, so n end members give 2ⁿ −
        // 1 non-empty subsets and memory grows exponentially with n.
        var numPossSubsets = 1 << numEndMembers;
        var zCrossInv = new Dictionary<int, Matrix<float>>(numPossSubsets);
        
        for (uint i = 1; i < (1 << numEndMembers); i++)
        {
            var subsetSize = System.Numerics.BitOperations.PopCount(i);

            var zCrossSubset = CreateMatrix.Dense<float>(subsetSize, subsetSize);

            var rowIndex = 0;
            for (var j = 0; j < numEndMembers; j++)
            {
                // Example: n = 3, i = 5 (binary 101) selects rows and columns 0 and 2, giving a
                // 2×2 submatrix of ZᵀZ.
                if ((i >> j & 1) != 1)
                    continue;
                
                var rowColIndex = 0;
                for (var k = 0; k < numEndMembers; k++)
                    if ((i >> k & 1) == 1)
                        zCrossSubset[rowIndex, rowColIndex++] = _zCross[j, k];

                rowIndex++;
            }
            
            // The key uses the same bit layout that ComputeBitmask builds from P, so UpdateS can
            // look up its subset inverse directly.
            zCrossInv.Add((int)i, zCrossSubset.PseudoInverse());
        }
        
        // The dictionary is fully built before it is assigned, so the field never holds a partly
        // filled table.
        _zCrossInv = zCrossInv;
    }
    
    public Vector<float> Apply(Matrix<float> Z, Vector<float> x)
    {
        var numEndMembers = Z.ColumnCount;

        #region Part 1: Initialize all variables

        var P = TryGetVector(numEndMembers, "P"); // Tracks positive variables
        var R = TryGetVector(numEndMembers, "R"); // Tracks zero variables
        // Every end member starts in the zero set R with d = 0, so the first w equals Zᵀx.
        R.MapInplace(_ => 1f, Zeros.Include);

        var d = TryGetVector(numEndMembers, "d"); // Holds the current prediction
        var s = TryGetVector(numEndMembers, "s"); // Temporary vector to store values that hold rem. convergence criteria

        // Calculates the initial residual (through gradient since d=0) that needs to be reduced:
        var zTrX = TryGetVector(_zTr.RowCount, "zTrX");
        _zTr.Multiply(x, zTrX);
        var zCrossDTmp = TryGetVector(d.Count, "zCrossDTmp");
        _zCross.Multiply(d, zCrossDTmp);
        // w = Zᵀx − ZᵀZ·d is the negative gradient of ½‖x − Z·d‖²; a positive entry means raising
        // that abundance lowers the residual.
        var w = zTrX.Subtract(zCrossDTmp); // Most underpredicted component of method
        
        // Create an array containing which variables have not yet been "checked" in a given inner loop   
        var arrayPool = ArrayPool<bool>.Shared;
        var rentedLength = w.Count;
        // The rented array may be longer than w; only the first w.Count flags are reset and read.
        var check = arrayPool.Rent(rentedLength);

        #endregion
        
        try
        {
            var outerLoops = 0;
            // The loop ends when R is empty or no end member in R has a positive gradient.
            // SubVectorMaximum returns float.MinValue when R has no entries, which also ends it.
            while (R.Maximum() == 1 && (SubVectorMaximum(w, R) > 0))
            {
                // Find the most underpredicted component (only considering the components that are set to 1 in R)
                if (++outerLoops > _maxIter)
                    return null;
                
                Array.Fill(check, true, 0, rentedLength);
                
                var index = MaxIndex(w, check);
                // MaxIndex skips indices it has already returned, so each retry moves to the next
                // largest w. Once every index has been returned it finds none, and indexing check
                // with −1 throws; the catch turns that into a null result.
                while ((int)R[index] == 0)
                {
                    try {
                        index = MaxIndex(w, check);
                    } catch {
                        return null;
                    }
                }
                
                P[index] = 1;
                R[index] = 0;

                UpdateS(s, zTrX, P, R);

                // If the restricted solution gives the newly added end member a negative value,
                // its gradient is zeroed and the outer loop stops, returning the current d.
                if (s[index] <= -_tolerance)
                {
                    // Spectrum is negative in this direction
                    w[index] = 0;
                    break;
                }

                // The inner loop may run at most one fewer time than the size of P before the
                // sample counts as failed.
                var mx = (int)P.Sum() - 1;
                var innerCount = 0;
                while (true)
                {
                    // Find the proportion of the step d^k that can take
                    // before one or more elements becomes negative,
                    // and store the minimum index in that case.
                    var r = 1f;
                    for (var index_2 = 0; index_2 < P.Count; index_2++)
                    {
                        var pVal = P[index_2];
                        var sVal = s[index_2];
                        if (pVal != 1 || !(sVal <= SMinValue))
                            continue;
                        var dVal = d[index_2];
                        // The step fraction that brings component i exactly to zero along d → s.
                        // Example: d = 0.4, s = −0.1 gives 0.4 / 0.5 = 0.8, and the smallest such
                        // fraction below 1 becomes r.
                        var ss = dVal / (dVal - sVal);
                        if (ss <= 0 || ss >= r)
                            continue;
                        r = ss;
                    }

                    // There are no new variables that become negative.
                    if (r <= 0 || r >= 1)
                        break;
                    if (++innerCount > mx)
                        return null;

                    // Can only move to a certain length in the direction of s.
                    var sdSubTmp = TryGetVector(d.Count, "sdSubTmp");
                    s.Subtract(d, sdSubTmp);
                    sdSubTmp.Multiply(r, sdSubTmp);
                    // d ← d + r·(s − d) moves towards s only until the first passive component
                    // reaches zero.
                    d.Add(sdSubTmp, d);
                    
                    for (var index_2 = 0; index_2 < d.Count; index_2++)
                    {
                        // Components that fell below the tolerance are set to zero and moved back
                        // from P to R before s is recomputed.
                        if (!(d[index_2] < _tolerance))
                            continue;
                        d[index_2] = 0;
                        P[index_2] = 0;
                        R[index_2] = 1;
                    }

                    UpdateS(s, zTrX, P, R);
                }
                
                s.CopyTo(d);

                UpdateGradient(zTrX, d, w);
            }

            // d is a cached per-thread vector that the next Apply on the same thread clears, so
            // callers must copy it first, as UnMixFrame does.
            return d;
        }
        finally
        {
            arrayPool.Return(check, false);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void UpdateGradient(Vector<float> zTrX, Vector<float> d, Vector<float> w)
    {
        var zCrossTmp = TryGetVector(d.Count, "UpdateGradient");
        _zCross.Multiply(d, zCrossTmp);
        // Recomputes w from the new d, writing into the caller's vector.
        zTrX.Subtract(zCrossTmp, w);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int MaxIndex(Vector<float> list, bool[] check)
    {
        var maxInd = -1;
        var maxValue = float.MinValue;

        for (var i = 0; i < list.Count; i++)
        {
            if (!check[i] || !(list[i] > maxValue))
                continue;
            
            maxValue = list[i];
            maxInd = i;
        }

        // With every flag false, maxInd stays −1 and this line throws, which Apply's inner retry
        // catches.
        check[maxInd] = false;
        return maxInd;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int ComputeBitmask(Vector<float> P)
    {
        // Bit i is set exactly when end member i is in P. The result matches the subset keys from
        // Initialize and is only valid while fewer than 32 end members exist.
        var bitmask = 0;
        for (var i = 0; i < P.Count; i++)
        {
            if (P[i] == 1)
                bitmask |= 1 << i;
        }
        return bitmask;
    }
    
    public AnalysisOutput UnMixFrame(Matrix<float> ETilde, TempClass tempClass, 
        Holder.SegmentationList.SegmentationBlock segBlock)
    {
        var numSamples  = tempClass.STilde.ColumnCount;

        var tildeCol = TryGetVector(tempClass.STilde.RowCount, "TildeColumn");
        var numEndMembers = ETilde.ColumnCount;
        // Results go into tempClass.A itself, which is also the matrix returned.
        var a = tempClass.A;
        
        var numNNLSErrors = 0;
        for (var sampleNr = 0; sampleNr < numSamples; sampleNr++)
        {
            // A null segmentation block selects every sample; deselected samples receive zero
            // abundances without running NNLS.
            if (segBlock is null || segBlock[sampleNr])
            {
                tempClass.STilde.Column(sampleNr, tildeCol);
                var output = Apply(ETilde, tildeCol);
                if (output != null)
                {
                    for (var endMemberInd = 0; endMemberInd < numEndMembers; endMemberInd++)
                        a[endMemberInd, sampleNr] = output[endMemberInd];
                }
                else
                {
                    // If NNLS fails, provide zeros for the abundances.
                    for (var endMemberInd = 0; endMemberInd < numEndMembers; endMemberInd++)
                        a[endMemberInd, sampleNr] = 0;

                    // The count of failed samples is returned alongside the abundances.
                    numNNLSErrors++;
                }
            }
            else
            {
                for (var endMemberInd = 0; endMemberInd < numEndMembers; endMemberInd++)
                    a[endMemberInd, sampleNr] = 0;
            }
        }
        return new AnalysisOutput(a, numNNLSErrors);
    }

    public record AnalysisOutput(Matrix<float> A, int Count);

    private static float SubVectorMaximum(Vector<float> V, Vector<float> includeInds)
    {
        var maximum = float.MinValue;
        for (var ind = 0; ind < V.Count; ind++)
        {
            // Treats an entry as included only when its flag is exactly 1.
            if (Math.Abs(includeInds[ind] - 1) < float.Epsilon && V[ind] > maximum)
                maximum = V[ind];
        }
        return maximum;
    }

    private Vector<float> TryGetVector(int size, string key)
    {
        var localCache = _threadLocalCache.Value;
        if (!localCache.TryGetValue(key, out var vectorDimDict))
        {
            vectorDimDict = [];
            localCache[key] = vectorDimDict;
        }
        
        if (!vectorDimDict.TryGetValue(size, out var vector))
        {
            vector = CreateVector.Dense<float>(size);
            vectorDimDict[size] = vector;
        }
        else
        {
            // A reused vector is zeroed, so every caller starts from zeros whether or not the
            // vector is new.
            vector.Clear();
        }
        
        return vector;
    }
    
    /// <summary>
    /// Fills s with the least-squares solution restricted to P, (Z_Pᵀ Z_P)⁺ (Zᵀx)_P, scattered back
    /// to full length with zeros for R.
    /// </summary>
    private void UpdateS(Vector<float> s, Vector<float> zTrX, Vector<float> P, Vector<float> R)
    {
        var arrayPool = ArrayPool<int>.Shared;
        var linAlgIndices = arrayPool.Rent(P.Count);

        var linAlgCount = 0;

        try
        {
            // Count how many elements are non-zero (i.e., in P)
            for (var i = 0; i < P.Count; i++)
                if (P[i] != 0)
                    linAlgIndices[linAlgCount++] = i;

            // With no active component the restricted solution is all zeros.
            if (linAlgCount == 0)
            {
                s.Clear();
                return;
            }

            // Extract subvector of zTrX for lin-alg
            var zTrXSub = TryGetVector(linAlgCount, "zTrXSub");
            for (var i = 0; i < linAlgCount; i++)
                zTrXSub[i] = zTrX[linAlgIndices[i]];
            
            // Looking up a non-empty bitmask requires Initialize to have run with the same
            // end-member count.
            var bitmask = ComputeBitmask(P);
            
            // At least one component is active here, so key 0 is never looked up.
            var zCrossInv = _zCrossInv[bitmask];
            var sNew = TryGetVector(linAlgCount, "sNew");
            zCrossInv.Multiply(zTrXSub, sNew);
            
            var subInd = 0;
            for (var i = 0; i < P.Count; i++)
            {
                if (R[i] == 1)
                {
                    s[i] = 0;
                    continue;
                }
                
                if (P[i] != 1)
                    continue;
                
                s[i] = sNew[subInd++];
            }
        }
        finally
        {
            arrayPool.Return(linAlgIndices, true);
        }
    }

    private void DisposeCache()
    {
        lock (_threadLocalCache)
        {
            if (_threadLocalCacheIsDisposed)
                return;
            
            var count = 0;
            long approxBytes = 0;
        
            foreach (var dimDict in _threadLocalCache.Values)
            foreach (var sizeDict in dimDict.Values)
            foreach (var vector in sizeDict.Values)
            {
                // The per-vector size is only an estimate for the log line, adding a fixed
                // overhead to the float payload.
                var approxBytesPerVector = (vector.Count * sizeof(float)) + 1024;
                approxBytes += approxBytesPerVector;
                count++;
                vector.Clear();
            }
            
            foreach (var dimDict in _threadLocalCache.Values)
            {
                foreach (var sizeDict in dimDict.Values)
                    sizeDict.Clear();
                dimDict.Clear();
            }
            
            Logger.Debug($"[DisposeCache] Cleared {count} vectors, freeing approximately {MemoryLogger.FormatBytes(approxBytes)}.");
            
            _threadLocalCache.Dispose();
            // The flag makes later calls return early, since the ThreadLocal cannot be used after
            // Dispose.
            _threadLocalCacheIsDisposed = true;
        }
    }

    /// <summary>
    /// After this, Apply and UnMixFrame can no longer run on this instance: the cache is disposed
    /// and the matrices are cleared, and Initialize does not recreate the cache.
    /// </summary>
    public void CleanUp()
    {
        DisposeCache();
        _zCrossInv.Clear();
        _zTr = null;
        _zCross = null;
    }
}


#endregion
