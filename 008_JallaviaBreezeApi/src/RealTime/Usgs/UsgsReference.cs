/*
 * Builds a spectral reference from a module setup. For each configured region it resamples a fresh
 * reference spectrum to the sample wavelengths, converts the configured wavelength bounds of the
 * left and right continuum shoulders into indices, and stores a continuum-removed feature with its
 * depth, weight and constraints. Not-feature regions are built the same way from their own keys.
 * Regions whose bounds cannot be placed are dropped. Each feature keeps its continuum-removed
 * values in one array seen through Data, DataArray and DataSpan, plus one zeroed scratch array of
 * the same length per block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Storage;
using UnmixingGaussianResampler = Jallavia.Breeze.Api.RealTime.Unmixing.GaussianResampler;
using UnmixingReference = Jallavia.Breeze.Api.RealTime.Unmixing.Reference;
using UnmixingReferenceHelper = Jallavia.Breeze.Api.RealTime.Unmixing.ReferenceHelper;

namespace Jallavia.Breeze.Api.RealTime.Usgs
{
    public class UsgsReference
    {
        public string Name;
        private readonly List<UsgsFeature> featureList;
        private readonly List<UsgsNotFeature> notFeatureList;
        public CostConstraints.WeightedFitDepthConstraints WeightedFitDepthConstraints;
        public bool RuleImage;
        public bool RuleOutputFit;
        public bool RuleOutputWeightedFitDepth;
        public bool RuleOutputDepth;
        public int NumberOfMatches;

        /// <summary>
        /// Leaves both feature lists empty; the setup constructor fills them.
        /// </summary>
        public UsgsReference(CostConstraints.WeightedFitDepthConstraints constraints)
        {
            featureList = new List<UsgsFeature>();
            notFeatureList = new List<UsgsNotFeature>();
            WeightedFitDepthConstraints = constraints;
        }

        /// <summary>
        /// blocks sets how many scratch arrays each feature allocates. The region count defaults to
        /// 0, which gives no features. leftpos and rightpos hold two wavelengths per region (the
        /// start and end of each shoulder), so region k reads indices 2k and 2k+1.
        /// </summary>
        public UsgsReference(RtModelParameters.RtModuleSetup setup, float[] wavelength, int blocks) :
            this(new CostConstraints.WeightedFitDepthConstraints(setup))
        {
            Name = setup.GetString("name");
            var numberOfRegions = setup.GetScalarInt("numberOfRegions", 0);
            var leftPos = setup.GetVectorFloat("leftpos");
            var rightPos = setup.GetVectorFloat("rightpos");
            var featureWeight = setup.GetVectorFloat("featureweight");

            NumberOfMatches = setup.GetScalarInt("numberOfMatches", 0);

            const float defaultWeight = 1f;

            UnmixingGaussianResampler gaussianResampler = new UnmixingGaussianResampler();

            for (int regionIndex = 0; regionIndex < numberOfRegions; regionIndex++)
            {
                // Each region gets its own reference object resampled to the sample wavelengths,
                // so every feature owns its spectrum and wavelength array.
                UnmixingReference abstractReference = new UnmixingReference(setup);
                abstractReference.Interpolate(wavelength, gaussianResampler);
                float[] resampledReferenceWavelengths = abstractReference.Wavelength;

                float leftMinValue = leftPos[regionIndex * 2];
                int leftMinPos =
                    UnmixingReferenceHelper.FindIndexFromNearestLargerValue(
                        resampledReferenceWavelengths, leftMinValue);
                int leftMaxPos =
                    UnmixingReferenceHelper.FindIndexFromNearestSmallerValue(
                        resampledReferenceWavelengths, leftPos[(regionIndex * 2) + 1]);
                int rightMinPos =
                    UnmixingReferenceHelper.FindIndexFromNearestLargerValue(
                        resampledReferenceWavelengths, rightPos[regionIndex * 2]);
                float rightMaxValue = rightPos[(regionIndex * 2) + 1];

                int rightMaxPos = UnmixingReferenceHelper.FindIndexFromNearestSmallerValue(
                    resampledReferenceWavelengths, rightMaxValue);

                // A -1 from the left-start lookup is snapped to index 0 when the start lies below
                // the first resampled wavelength by less than 15. For example, with a first
                // wavelength of 400, a start of 390 snaps and a start of 380 does not. The right
                // end snaps to the last index the same way.
                if (leftMinPos == -1 && leftMinValue < resampledReferenceWavelengths[0] && resampledReferenceWavelengths[0] - leftMinValue < 15)
                {
                    leftMinPos = 0;
                }

                if (rightMaxPos == -1 && rightMaxValue > resampledReferenceWavelengths[^1] && rightMaxValue - resampledReferenceWavelengths[^1] < 15)
                {
                    rightMaxPos = resampledReferenceWavelengths.Length - 1;
                }
                // A region is dropped if either outer bound is still negative or if the left
                // shoulder does not end before the right shoulder starts. regionIndex keeps
                // counting, so later features keep their configured index.
                if (leftMinPos < 0 || rightMaxPos < 0 || leftMaxPos >= rightMinPos) continue;
                {
                    // Without a configured weight, each region gets an equal share, for example
                    // 0.25 for four regions, with dropped regions still counted in the divisor.
                    // regionIndex, not the list position, selects the weight and each constraint
                    // slice.
                    float weight = defaultWeight / numberOfRegions;
                    if (regionIndex < featureWeight.Length)
                    {
                        weight = featureWeight[regionIndex];
                    }
                    featureList.Add(new UsgsFeature(abstractReference, leftMinPos, leftMaxPos, rightMinPos,
                        rightMaxPos, weight, regionIndex, blocks, setup));
                }
            }

            var numberOfNotFeatures = setup.GetScalarInt("numberOfNotFeatures", 0);

            // Not-feature regions read their reference under the prefix notFeature with a 1-based
            // number (notFeature1 for index 0) and take their bounds from separate pair vectors;
            // they carry no weight.
            if (numberOfNotFeatures > 0)
            {
                var notFeatureLeftPos = setup.GetVectorFloat("notFeatureLeftPos");
                var notFeatureRightPos = setup.GetVectorFloat("notFeatureRightPos");

                for (int regionIndex = 0; regionIndex < numberOfNotFeatures; ++regionIndex)
                {
                    UnmixingReference abstractReference =
                        new UnmixingReference(setup, "notFeature" + (regionIndex + 1));
                    abstractReference.Interpolate(wavelength, gaussianResampler);
                    float[] resampledReferenceWavelengths = abstractReference.Wavelength;

                    float leftMinValue = notFeatureLeftPos[regionIndex * 2];
                    int leftMinPos =
                        UnmixingReferenceHelper.FindIndexFromNearestLargerValue(
                            resampledReferenceWavelengths, leftMinValue);
                    int leftMaxPos =
                        UnmixingReferenceHelper.FindIndexFromNearestSmallerValue(
                            resampledReferenceWavelengths, notFeatureLeftPos[(regionIndex * 2) + 1]);
                    int rightMinPos =
                        UnmixingReferenceHelper.FindIndexFromNearestLargerValue(
                            resampledReferenceWavelengths, notFeatureRightPos[regionIndex * 2]);
                    float rightMaxValue = notFeatureRightPos[(regionIndex * 2) + 1];
                    int rightMaxPos = UnmixingReferenceHelper.FindIndexFromNearestSmallerValue(
                        resampledReferenceWavelengths, rightMaxValue);

                    if (leftMinPos == -1 && leftMinValue < resampledReferenceWavelengths[0] && resampledReferenceWavelengths[0] - leftMinValue < 15)
                    {
                        leftMinPos = 0;
                    }

                    if (rightMaxPos == -1 && rightMaxValue > resampledReferenceWavelengths[^1] && rightMaxValue - resampledReferenceWavelengths[^1] < 15)
                    {
                        rightMaxPos = abstractReference.Wavelength.Length - 1;
                    }

                    // Same drop rule as for features.
                    if (leftMinPos < 0 || rightMaxPos < 0 || leftMaxPos >= rightMinPos) continue;
                    notFeatureList.Add(new UsgsNotFeature(abstractReference, leftMinPos, leftMaxPos, rightMinPos,
                        rightMaxPos, regionIndex, blocks, setup));
                }
            }
        }

        /// <summary>
        /// Both properties return the live lists, not copies.
        /// </summary>
        public List<UsgsFeature> Features => featureList;

        public List<UsgsNotFeature> NotFeatures => notFeatureList;

        /// <summary>
        /// Describes one spectral window by four indices into the resampled wavelengths: an
        /// inclusive left shoulder and an inclusive right shoulder, with the window running from
        /// the left start to the right end.
        /// </summary>
        public class AbstractFeature
        {
            public readonly int LeftMinPos;
            public readonly int LeftMaxPos;
            public readonly float LeftAvgwl;
            public readonly int RightMinPos;
            public readonly int RightMaxPos;
            public readonly float RightAvgwl;
            public readonly float[] ContinuumWavelength;

            public AbstractFeature(UnmixingReference reference, int leftMinPos, int leftMaxPos, int rightMinPos,
                int rightMaxPos)
            {
                LeftMinPos = leftMinPos;
                LeftMaxPos = leftMaxPos;
                RightMinPos = rightMinPos;
                RightMaxPos = rightMaxPos;
                // LeftAvgwl and RightAvgwl are the mean wavelengths of each shoulder; for example,
                // left indices 3..5 at 500, 510 and 520 give 510.
                var refw = reference.Wavelength;

                float leftValueSum = 0;
                for (int i = LeftMinPos; i < LeftMaxPos + 1; i++)
                {
                    leftValueSum += refw[i];
                }

                LeftAvgwl = leftValueSum / (LeftMaxPos - LeftMinPos + 1);

                float rightValueSum = 0;
                for (int i = RightMinPos; i < RightMaxPos + 1; i++)
                {
                    rightValueSum += refw[i];
                }

                RightAvgwl = rightValueSum / (RightMaxPos - RightMinPos + 1);

                // Copies the wavelengths from LeftMinPos through RightMaxPos inclusive, so
                // positions 3..10 give 8 entries; this matches the length of each feature's Data.
                ContinuumWavelength = new float[(RightMaxPos - LeftMinPos) + 1];
                for (int i = 0; i < ContinuumWavelength.Length; i++)
                {
                    ContinuumWavelength[i] = refw[i + leftMinPos];
                }
            }
        }

        public class UsgsFeature : AbstractFeature
        {
            public readonly int DepthPos;
            public readonly float Weight;
            public readonly float Depth;
            public readonly Vector<float> Data;
            public readonly float Sum;
            public readonly float[][] BlockData;
            public readonly CostConstraints.ContinuumConstraints ContinuumConstraints;
            public readonly CostConstraints.DepthConstraints DepthConstraints;
            public readonly CostConstraints.FitConstraints FitConstraints;
            public readonly float[] DataArray;
            public float CalcDepth;
            public System.Span<float> DataSpan => DataArray.AsSpan();

            public UsgsFeature(UnmixingReference reference, int leftMinPos, int leftMaxPos, int rightMinPos, int rightMaxPos,
                float weight, int featureIndex = 0, int blocks = 1, RtModelParameters.RtModuleSetup? setup = null) : base(reference, leftMinPos,
                leftMaxPos, rightMinPos, rightMaxPos)
            {
                Weight = weight;
                // RemoveContinuum reads the whole reference spectrum from the storage of
                // reference.Data as a column matrix. It writes straight into Data's backing array,
                // which DataArray then holds, so writes through DataSpan or DataArray change Data
                // too.
                Data = Vector<float>.Build.Dense((RightMaxPos - LeftMinPos) + 1);
                ContinuumRemoval.RemoveContinuum(((DenseColumnMajorMatrixStorage<float>)reference.Data.ToColumnMatrix().Storage).Data.AsSpan(), this, ((DenseVectorStorage<float>)Data.Storage).Data.AsSpan(), 0, 0);
                // Depth is the signed value 1 − value at the point farthest from 1, and DepthPos
                // is its 0-based index within the window.
                var (au, av) = CalculateMinimumDepthAndPosFromContinuumRemoved(Data);
                DepthPos = av;
                Depth = au;
                DataArray = ((DenseVectorStorage<float>)Data.Storage).Data;
                Sum = Data.Sum();

                BlockData = new float[blocks][];
                for (int i = 0; i < blocks; i++)
                {
                    BlockData[i] = new float[Data.Count];
                }

                // The constraints take the configured region index; with a null setup every limit
                // they hold is disabled.
                ContinuumConstraints = new CostConstraints.ContinuumConstraints(setup, featureIndex);
                DepthConstraints = new CostConstraints.DepthConstraints(setup, featureIndex);
                FitConstraints = new CostConstraints.FitConstraints(setup, featureIndex);
            }
        }

        public class UsgsNotFeature : AbstractFeature
        {
            public readonly int DepthPos;
            public readonly float Depth;
            public readonly FeatureType DepthType;
            public readonly float AbsoluteDepthConstraint;
            public readonly int RelativeDepthConstraintPos;
            public readonly float RelativeDepthConstraintFactor;
            public readonly int RelativeDepthConstraintIndex;
            public readonly float FitConstraint;
            public readonly Vector<float> Data;
            public readonly float[][] BlockData;
            public readonly float Sum;
            public readonly float[] DataArray;
            public System.Span<float> DataSpan => DataArray.AsSpan();

            /// <summary>
            /// Unlike UsgsFeature, this constructor needs a non-null setup. It indexes the
            /// not-feature constraint vectors directly at featureIndex, and the relative pair at 2k
            /// and 2k+1.
            /// </summary>
            public UsgsNotFeature(UnmixingReference reference, int leftMinPos, int leftMaxPos, int rightMinPos, int rightMaxPos,
                int featureIndex = 0, int blocks = 1, RtModelParameters.RtModuleSetup? setup = null) : base(reference,
                leftMinPos, leftMaxPos, rightMinPos, rightMaxPos)
            {
                Data = Vector<float>.Build.Dense((RightMaxPos - LeftMinPos) + 1);
                var sp = ((DenseVectorStorage<float>)Data.Storage).Data.AsSpan();
                ContinuumRemoval.RemoveContinuum(((DenseColumnMajorMatrixStorage<float>)reference.Data.ToColumnMatrix().Storage).Data.AsSpan(), this, sp, 0, 0);
                var (au, av) = CalculateMinimumDepthAndPosFromContinuumRemoved(Data);
                DepthPos = av;
                Depth = au;
                DataArray = ((DenseVectorStorage<float>)Data.Storage).Data;
                Sum = Data.Sum();

                BlockData = new float[blocks][];
                for (int i = 0; i < blocks; i++)
                {
                    BlockData[i] = new float[Data.Count];
                }

                FitConstraint = setup!.GetVectorFloat("notFeatureFitconstraints")[featureIndex];

                AbsoluteDepthConstraint = setup.GetVectorFloat("notFeatureAbsolutDepthconstraints")[featureIndex];
                // The position is stored as a float and truncated toward zero by the cast.
                RelativeDepthConstraintPos = (int)setup.GetVectorFloat("notFeatureRelativeDepthconstraints")[featureIndex * 2];
                RelativeDepthConstraintFactor=setup.GetVectorFloat("notFeatureRelativeDepthconstraints")[(featureIndex * 2) + 1];
                RelativeDepthConstraintIndex = setup.GetVectorInt("notFeatureRelativeDepthConstraintRecord")[featureIndex];

                // An absolute limit above -99 takes precedence; otherwise a relative position
                // above -99 selects Relative. For example, -99.99 and 2 give Relative, while
                // -99.99 for both gives Unknown, since the cast turns -99.99 into -99.
                if (AbsoluteDepthConstraint > -99)
                {
                    DepthType = FeatureType.Absolute;
                }
                else if (RelativeDepthConstraintPos > -99)
                {
                    DepthType = FeatureType.Relative;
                }
                else
                {
                    DepthType = FeatureType.Unknown;
                }
            }
        }

        /// <summary>
        /// Same search as in DataFitter but with 0-based positions: the largest |1 − value| wins,
        /// later ties replace earlier ones, and an empty vector returns (0, 0).
        /// </summary>
        private static (float, int) CalculateMinimumDepthAndPosFromContinuumRemoved(Vector<float> data)
        {
            float minimumValue = 0.0f;
            bool initialized = true;
            int pos = 0;
            (float, int) minimumValueAndPos = new (0.0f, 0);
            for (int i = 0; i < data.Count; i++)
            {
                float d = data[i];
                float x = 1 - d;
                float xAbs = Math.Abs(x);
                if (initialized)
                {
                    minimumValue = xAbs;
                    initialized = false;
                }

                if (xAbs >= minimumValue)
                {
                    minimumValue = xAbs;
                    minimumValueAndPos.Item1 = x;
                    minimumValueAndPos.Item2 = pos;
                }

                pos++;
            }

            return minimumValueAndPos;
        }

        /// <summary>
        /// Records which kind of not-feature depth limit was configured.
        /// </summary>
        public enum FeatureType
        {
            Absolute,
            Relative,
            Unknown
        }
    }
}
