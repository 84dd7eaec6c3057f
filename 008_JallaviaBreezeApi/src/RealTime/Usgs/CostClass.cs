/*
 * Scores every pixel column against a list of reference spectra and writes the best match for each
 * pixel. For each reference, every feature's samples are continuum-removed into that feature's
 * per-block buffer, fitted against the reference shape by DataFitter, and checked against
 * continuum, depth and fit constraints. Features that pass add to weighted fit, depth and
 * fit-times-depth sums. Not-features then reject the reference if a matching absorption is found,
 * and a final weighted constraint can zero the score. Row 0 of result gets the 1-based winning
 * reference index or 0, row 1 gets the best score, and later rows get optional per-reference rule
 * outputs.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Storage;
using static Jallavia.Breeze.Api.RealTime.Holder.Method.RtUsgsModuleHolder;

// ReSharper disable PossibleNullReferenceException

namespace Jallavia.Breeze.Api.RealTime.Usgs
{
    public static class CostClass
    {
        /// <summary>
        /// Treats each column of data as one pixel. block selects the features' scratch buffers, so
        /// calls running at the same time must use different block values to avoid sharing those
        /// buffers.
        /// </summary>
        public static void CalculateRSquare(Matrix<float> data, Matrix<float> result, int block, UsgsManager usgsManager, float threshold, int thread)
        {
            for (int i = 0; i < data.ColumnCount; i++)
            {
                CalculateRSquare(data, result, i, block, usgsManager, threshold, thread);
            }
        }

        // Calculates the fit value for all references for the given pixel.
        // Also calculates the maximum fit result and outputs both the index
        // of the reference with the maximum fit and the max fit result itself.
        private static void CalculateRSquare(Matrix<float> data, Matrix<float> result, int p, int block, UsgsManager usgsManager, float threshold, int thread)
        {
            // maxval starts at zero, but the first reference always overwrites it.
            double maxval = 0;
            var maxIdx = 0;
            // Rows 0 and 1 of result hold the best index and score, so rule outputs start at row
            // 2.
            var cnt = 2;

            _ = usgsManager.NumberOfRuleImages;
            var reference = usgsManager.ReferenceList;
            // Reads the raw column-major array so that a pixel's samples are contiguous from
            // columnOffset; this requires data to use dense column-major storage.
            var dataData = ((DenseColumnMajorMatrixStorage<float>) data.Storage).Data.AsSpan();
            var columnOffset = p * data.RowCount;

            // One scratch buffer, sized for the largest feature, is reused by every feature and
            // not-feature of this pixel.
            Span<float> tempData = stackalloc  float[usgsManager.MaxNumberOfFeatures];
            for (int refNo = 0; refNo < reference.Count; refNo++)
            {
                var rMatch = true;

                var currentUsgsReference = reference[refNo];
                var features = currentUsgsReference.Features;

                // Resetting these per reference, as is correct.
                double rSquareSum = 0, depthSum = 0, weightedFitDepthSum = 0;
                foreach (var f in features)
                {
                    // A shoulder value below -1E+10 marks an unmeasured sample.
                    if (data[f.LeftMinPos, p] < -1E+10 || data[f.RightMinPos, p] < -1E+10)
                    {
                        // A not found feature need not have been measured and hence should not force a ZERO result.
                        if (f.Weight == 0)
                        {
                            continue;
                        }
                        rMatch = false;
                        break;
                    }
                    rMatch = f.ContinuumConstraints.ApplyContinuumConstraints(data, p, f);
                    if (!rMatch)
                    {
                        break;
                    }

                    var crv = f.BlockData[block].AsSpan();

                    // Continuum-removed samples go into this feature's buffer for the current
                    // block, starting at index 0.
                    ContinuumRemoval.RemoveContinuum(dataData, f, crv, columnOffset, 0);

                    // c is passed to ScaleDataInPlace, which fills rValues from the feature's data
                    // before the depth is measured.
                    var (rSquare, c) = DataFitter.CalculateRSquare(f.DataSpan, crv, f.Sum);

                    if (rSquare == 0)
                    {
                        rMatch = false; // All zeros, this is a not found result
                        break;
                    }
                    var rValues = tempData.Slice(0, f.Data.Count);
                    DataFitter.ScaleDataInPlace(f.DataSpan, rValues, c);
                    var depth = DataFitter.CalculateMinimumDepthAfterQuadraticFitting(rValues, f.ContinuumWavelength, usgsManager);
                    // A positive reference Depth requires a non-negative fitted depth, and any
                    // other Depth requires a negative one; a sign mismatch rejects the reference.
                    if (f.Depth > 0)
                    {
                        if (depth < 0)
                        {
                            rMatch = false;
                            break;
                        }
                    }
                    else if (depth >= 0)
                    {
                        rMatch = false;
                        break;
                    }
                    var fitDepth = Math.Abs(depth);
                    rMatch = f.DepthConstraints.ApplyDepthConstraints(fitDepth);

                    if (!rMatch)
                    {
                        break;
                    }
                    rMatch = f.FitConstraints.ApplyFitConstraints(rSquare);
                    if (!rMatch)
                    {
                        break;
                    }

                    // Sums are weighted by feature weight; for example, rSquare 0.9 at weight 1
                    // plus rSquare 0.8 at weight 0.5 gives rSquareSum 1.3.
                    rSquareSum += rSquare * f.Weight;
                    depthSum += fitDepth * f.Weight;
                    weightedFitDepthSum += fitDepth * rSquare * f.Weight;
                }

                // Check not-features
                if (rMatch)
                {
                    foreach (var notFeature in currentUsgsReference.NotFeatures)
                    {
                        var uData = notFeature.Data;
                        var crv = notFeature.BlockData[block].AsSpan();

                        ContinuumRemoval.RemoveContinuum(dataData, notFeature, crv, columnOffset);
                        var (rSquare, c) = DataFitter.CalculateRSquare(notFeature.DataSpan, crv, notFeature.Sum);

                        // An all-zero fit means the not-feature is absent, which does not reject
                        // the reference.
                        if (rSquare == 0)
                        {
                            continue;
                        }
                        var rValues = tempData.Slice(0, uData.Count);
                        DataFitter.ScaleDataInPlace(notFeature.DataSpan, rValues, c);
                        var depth = DataFitter.CalculateMinimumDepthAfterQuadraticFitting(rValues, notFeature.ContinuumWavelength, usgsManager);
                        // Only a fitted depth whose sign agrees with the not-feature's Depth is
                        // tested further.
                        if ((notFeature.Depth > 0 && depth >= 0) || (notFeature.Depth <= 0 && depth < 0))
                        {
                            bool rMatch1;
                            switch (notFeature.DepthType)
                            {
                                case UsgsReference.FeatureType.Absolute:
                                {
                                    rMatch1 = ApplyDepthConstraintsForNotFeature(Math.Abs(depth), notFeature.AbsoluteDepthConstraint);
                                    break;
                                }
                                case UsgsReference.FeatureType.Relative:
                                    {
                                        // A relative constraint takes the depth of a feature from
                                        // another reference, measured on this same pixel, and
                                        // scales it.
                                        var (ok, depthConstraint) = CalculateRelativeDepthThreshold(dataData, columnOffset, notFeature, usgsManager);
                                        rMatch1 = ok && ApplyDepthConstraintsForNotFeature(Math.Abs(depth), Math.Abs(depthConstraint));
                                        break;
                                    }
                                default:
                                    {
                                        rMatch1 = false;
                                        break;
                                    }
                            }

                            // The non-short-circuit & still evaluates the fit check. The reference
                            // is rejected only when both fit and depth reach their thresholds.
                            if (ApplyFitConstraintsForNotFeature(rSquare, notFeature.FitConstraint) & rMatch1)
                            {
                                rMatch = false;
                                break;
                            }
                        }
                    }
                }
                if (rMatch)
                {
                    rMatch = currentUsgsReference.WeightedFitDepthConstraints.ApplyWeightedFitDepthConstraints((float) rSquareSum, (float) depthSum, (float) weightedFitDepthSum);
                }
                // Only rSquareSum is reset here; the depth sums written as rule outputs keep what
                // was accumulated. A rejected reference still takes part in the max search with
                // score zero.
                if (!rMatch)
                {
                    rSquareSum = 0.0;
                }
                if (refNo == 0)
                {
                    maxval = rSquareSum;
                    maxIdx = refNo;
                }
                else if (Math.Abs(rSquareSum - maxval) <= 0.00005)
                {
                    maxval = rSquareSum;
                    maxIdx = refNo;
                }
                else if (rSquareSum > maxval)
                {
                    maxval = rSquareSum;
                    maxIdx = refNo;
                }
                if (currentUsgsReference.RuleImage)
                {
                    if (currentUsgsReference.RuleOutputFit)
                    {
                        // Each enabled rule output takes the next row, and outputs that would run
                        // past the last row are dropped.
                        if (cnt < result.RowCount)
                        {
                            result[cnt++, p] = (float)rSquareSum;
                        }
                    }

                    if (currentUsgsReference.RuleOutputDepth)
                    {
                        if (cnt < result.RowCount)
                        {
                            result[cnt++, p] = (float)depthSum;
                        }
                    }

                    if (currentUsgsReference.RuleOutputWeightedFitDepth)
                    {
                        if (cnt < result.RowCount)
                        {
                            result[cnt++, p] = (float)weightedFitDepthSum;
                        }
                    }
                }
            }

            // The index is stored 1-based so that 0 can mean no reference beat the threshold; the
            // score in row 1 is written either way.
            if (maxval > threshold)
            {
                result[0, p] = (float) maxIdx + 1;
            }
            else
            {
                result[0, p] = 0;
            }
            result[1, p] = (float) maxval;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static bool ApplyFitConstraintsForNotFeature(float currentFitValue, float constraintValue)
        {
            // A constraint below -9.9 disables the check, and a disabled check never counts as
            // met.
            if (constraintValue < -9.9)
            {
                return false;
            }

            if (currentFitValue < constraintValue)
            {
                return false;
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static bool ApplyDepthConstraintsForNotFeature(float currentDepth, float depthConstraint)
        {
            // Uses the same -9.9 disabling sentinel as the fit check.
            if (depthConstraint < -9.9f)
            {
                return false;
            }

            if (currentDepth < depthConstraint)
            {
                return false;
            }
            return true;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static bool ApplyRelativeDepthConstraintForNotFeature(float currentDepth, int position, float weight, List<UsgsReference.UsgsFeature> features)
        {
            // position is 1-based into features; a position past the end of the list returns
            // false.
            if (features.Count < position)
            {
                return false;
            }
            var thresholdValue = features[position - 1].CalcDepth * weight;
            if (currentDepth < thresholdValue)
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Finds a feature by RelativeDepthConstraintIndex (a 0-based reference) and
        /// RelativeDepthConstraintPos (a 1-based feature). It runs the main loop's continuum
        /// removal, fit and depth steps on this pixel and returns the depth times
        /// RelativeDepthConstraintFactor. An out-of-range index, a zero fit or a sign mismatch
        /// gives ok false.
        /// </summary>
        private static (bool ok, float depthConstraint) CalculateRelativeDepthThreshold(Span<float> data, int columnOffset, UsgsReference.UsgsNotFeature notFeature, UsgsManager usgsManager)
        {
            var refNo = notFeature.RelativeDepthConstraintIndex;
            var reference = usgsManager.ReferenceList;
            if (refNo < 0)
            {
                return (false, 0);
            }

            var featureId = notFeature.RelativeDepthConstraintPos - 1;
            if (refNo >= reference.Count)
            {
                return (false, 0);
            }
            var currentUsgsReference = reference[refNo];
            
            if (featureId >= currentUsgsReference.Features.Count)
            {
                return (false, 0);
            }
            var f = currentUsgsReference.Features[featureId];

            // Stack buffers keep this lookup away from the block buffers that the caller is using.
            Span<float> crData = stackalloc float[f.Data.Count];
            ContinuumRemoval.RemoveContinuum(data, f, crData, columnOffset);
            DataFitter.CalculateMinimumDepthAfterQuadraticFitting(crData, f.ContinuumWavelength, usgsManager);

            var (rSquare, c) = DataFitter.CalculateRSquare(f.DataSpan, crData, f.Sum);

            if (rSquare == 0)
            {
                return (false, 0);
            }

            Span<float> rData = stackalloc float[f.Data.Count];
            DataFitter.ScaleDataInPlace(f.DataSpan, rData, c);
            var depth = DataFitter.CalculateMinimumDepthAfterQuadraticFitting(rData, f.ContinuumWavelength, usgsManager);

            // Unlike the main loop, a reference Depth of exactly 0 here requires a non-negative
            // fitted depth.
            if (f.Depth >= 0)
            {
                if (depth < 0)
                {
                    return (false, 0);
                }
            }
            else if (depth >= 0)
            {
                return (false, 0);
            }

            return (true, depth * notFeature.RelativeDepthConstraintFactor);
        }
    }
}
