/*
 * Holds acceptance tests for spectral matching, at the level of a whole reference and of a single
 * feature. Each test reads its limits from a float vector in the module setup and later checks
 * them against computed averages, depths and fit values. Every limit starts at -99.99, and a limit
 * only takes part when its value is above -9.9, so a missing setup, a missing key or a configured
 * value at or below -9.9 switches that check off. Each Apply method returns false at the first
 * failed limit and true when all enabled limits pass. The outer abstract class only groups the
 * nested classes and the shared enable test.
 */
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.RealTime.Usgs
{
    public abstract class CostConstraints
    {
        protected CostConstraints()
        {
        }

        /// <summary>
        /// Values at or below -9.9 mean "not set". For example, the default -99.99 disables a
        /// limit, while 0 or -5 enable it.
        /// </summary>
        private static bool IsEnabled(float value)
        {
            return value > -9.9;
        }

        public class WeightedFitDepthConstraints
        {
            private readonly bool _hasMinFitValue;
            private readonly bool _hasMinDepth;
            private readonly bool _hasMaxDepth;
            private readonly bool _hasMinFitDepthValue;
            private readonly float _minFitValue = -99.99f;
            private readonly float _minDepth = -99.99f;
            private readonly float _maxDepth = -99.99f;
            private readonly float _minFitDepthValue = -99.99f;

            /// <summary>
            /// The setup vector holds four values in the order minimum fit, minimum depth, maximum
            /// depth, minimum fit-depth. With a null setup or an empty vector every limit stays
            /// disabled.
            /// </summary>
            public WeightedFitDepthConstraints(RtModelParameters.RtModuleSetup? setup = null)
            {
                float[]? values = setup?.GetVectorFloat("weightedfitdepthconstraints");
                if (values != null && values.Length > 0)
                {
                    _minFitValue = values[0];
                    _minDepth = values[1];
                    _maxDepth = values[2];
                    _minFitDepthValue = values[3];
                }

                _hasMinFitValue = IsEnabled(_minFitValue);
                _hasMinDepth = IsEnabled(_minDepth);
                _hasMaxDepth = IsEnabled(_maxDepth);
                _hasMinFitDepthValue = IsEnabled(_minFitDepthValue);
            }

            /// <summary>
            /// The minimum fit-depth limit is applied twice: to accumulatedFitDepth and to the
            /// product of score and depth. For example, with that limit at 0.1, a score of 0.5 and
            /// a depth of 0.15 fail because 0.075 &lt; 0.1, even if accumulatedFitDepth passes. The
            /// depth must also lie inside the enabled minimum/maximum range, and both bounds are
            /// inclusive.
            /// </summary>
            public bool ApplyWeightedFitDepthConstraints(double accumulatedScore, double accumulatedDepth, double accumulatedFitDepth)
            {
                if (_hasMinFitValue && accumulatedScore < _minFitValue)
                    return false;
                if (_hasMinDepth && accumulatedDepth < _minDepth)
                    return false;
                if (_hasMaxDepth && accumulatedDepth > _maxDepth)
                    return false;
                if (_hasMinFitDepthValue && accumulatedFitDepth < _minFitDepthValue)
                    return false;
                if (_hasMinFitDepthValue && accumulatedScore * accumulatedDepth < _minFitDepthValue)
                    return false;
                return true;
            }
        }

        public class ContinuumConstraints
        {
            private readonly bool _hasLeftMin;
            private readonly bool _hasLeftMax;
            private readonly bool _hasMidpointMin;
            private readonly bool _hasMidpointMax;
            private readonly bool _hasRightMin;
            private readonly bool _hasRightMax;
            private readonly bool _hasMinOfRatio;
            private readonly bool _hasMaxOfRatio;
            private readonly float _leftMinValue = -99.99f;
            private readonly float _leftMaxValue = -99.99f;
            private readonly float _midpointMinValue = -99.99f;
            private readonly float _midpointMaxValue = -99.99f;
            private readonly float _rightMinValue = -99.99f;
            private readonly float _rightMaxValue = -99.99f;
            private readonly float _minOfRatioValue = -99.99f;
            private readonly float _maxOfRatioValue = -99.99f;

            /// <summary>
            /// Eight values per feature are stored back to back, so feature k reads indices 8k to
            /// 8k+7 (feature 2 starts at 16). The order is left min/max, midpoint min/max, right
            /// min/max, ratio min/max.
            /// </summary>
            public ContinuumConstraints(RtModelParameters.RtModuleSetup? setup, int featureIndex)
            {
                float[]? values = setup?.GetVectorFloat("continuumconstraints");
                if (values != null && values.Length > 0)
                {
                    int offset = featureIndex * 8;
                    _leftMinValue = values[offset];
                    _leftMaxValue = values[offset + 1];
                    _midpointMinValue = values[offset + 2];
                    _midpointMaxValue = values[offset + 3];
                    _rightMinValue = values[offset + 4];
                    _rightMaxValue = values[offset + 5];
                    _minOfRatioValue = values[offset + 6];
                    _maxOfRatioValue = values[offset + 7];
                }

                _hasLeftMin = IsEnabled(_leftMinValue);
                _hasLeftMax = IsEnabled(_leftMaxValue);
                _hasMidpointMin = IsEnabled(_midpointMinValue);
                _hasMidpointMax = IsEnabled(_midpointMaxValue);
                _hasRightMin = IsEnabled(_rightMinValue);
                _hasRightMax = IsEnabled(_rightMaxValue);
                _hasMinOfRatio = IsEnabled(_minOfRatioValue);
                _hasMaxOfRatio = IsEnabled(_maxOfRatioValue);
            }

            /// <summary>
            /// Averages column p of data over the inclusive left-shoulder rows
            /// LeftMinPos..LeftMaxPos and the inclusive right-shoulder rows
            /// RightMinPos..RightMaxPos, and takes their mean as the midpoint value. For example,
            /// left rows of 0.8 and 1.0 average 0.9; with a right average of 1.1 the midpoint is
            /// 1.0.
            /// </summary>
            public bool ApplyContinuumConstraints(Matrix<float> data, int p, UsgsReference.AbstractFeature feature)
            {
                float averageLeftValue = 0f;
                for (int i = feature.LeftMinPos; i < feature.LeftMaxPos + 1; i++)
                {
                    averageLeftValue += data[i, p];
                }

                averageLeftValue /= feature.LeftMaxPos - feature.LeftMinPos + 1;

                float averageRightValue = 0f;
                for (int i = feature.RightMinPos; i < feature.RightMaxPos + 1; i++)
                {
                    averageRightValue += data[i, p];
                }

                averageRightValue /= feature.RightMaxPos - feature.RightMinPos + 1;

                float averageValue = (averageLeftValue + averageRightValue) / 2f;
                return ApplyContinuumConstraints(averageLeftValue, averageRightValue, averageValue);
            }

            /// <summary>
            /// The range checks run before the right/left ratio is formed; in the example above the
            /// ratio is 1.1/0.9 ≈ 1.22. A zero left average gives an infinite ratio, or NaN when
            /// both averages are zero, and NaN fails neither ratio comparison.
            /// </summary>
            private bool ApplyContinuumConstraints(float averageLeftValue, float averageRightValue, float averageValue)
            {
                if (_hasLeftMin && averageLeftValue < _leftMinValue)
                    return false;
                if (_hasLeftMax && averageLeftValue > _leftMaxValue)
                    return false;
                if (_hasMidpointMin && averageValue < _midpointMinValue)
                    return false;
                if (_hasMidpointMax && averageValue > _midpointMaxValue)
                    return false;
                if (_hasRightMin && averageRightValue < _rightMinValue)
                    return false;
                if (_hasRightMax && averageRightValue > _rightMaxValue)
                    return false;

                float ratio = averageRightValue / averageLeftValue;
                if (_hasMinOfRatio && ratio < _minOfRatioValue)
                    return false;
                if (_hasMaxOfRatio && ratio > _maxOfRatioValue)
                    return false;
                return true;
            }
        }

        public class DepthConstraints
        {
            private readonly bool _hasMinDepth;
            private readonly bool _hasMaxDepth;
            private readonly float _minDepth = -99.99f;
            private readonly float _maxDepth = -99.99f;

            /// <summary>
            /// Two values per feature, minimum then maximum, so feature k reads indices 2k and
            /// 2k+1.
            /// </summary>
            public DepthConstraints(RtModelParameters.RtModuleSetup? setup, int featureIndex)
            {
                float[]? values = setup?.GetVectorFloat("depthconstraints");
                if (values != null && values.Length > 0)
                {
                    int offset = featureIndex * 2;
                    _minDepth = values[offset];
                    _maxDepth = values[offset + 1];
                }

                _hasMinDepth = IsEnabled(_minDepth);
                _hasMaxDepth = IsEnabled(_maxDepth);
            }

            /// <summary>
            /// Both bounds are inclusive, so a value equal to a limit passes.
            /// </summary>
            public bool ApplyDepthConstraints(float absDepthValue)
            {
                if (_hasMinDepth && absDepthValue < _minDepth)
                    return false;
                if (_hasMaxDepth && absDepthValue > _maxDepth)
                    return false;
                return true;
            }
        }

        public class FitConstraints
        {
            private readonly bool _hasMinFitValue;
            private readonly float _minFitValue = -99.99f;

            /// <summary>
            /// One value per feature, read directly at featureIndex.
            /// </summary>
            public FitConstraints(RtModelParameters.RtModuleSetup? setup, int featureIndex)
            {
                float[]? values = setup?.GetVectorFloat("fitconstraints");
                if (values != null && values.Length > 0)
                {
                    _minFitValue = values[featureIndex];
                }

                _hasMinFitValue = IsEnabled(_minFitValue);
            }

            /// <summary>
            /// The limit is inclusive: with a minimum of 0.8, an r-squared of 0.8 passes and 0.79
            /// fails.
            /// </summary>
            public bool ApplyFitConstraints(double rSquare)
            {
                if (_hasMinFitValue && rSquare < _minFitValue)
                    return false;
                return true;
            }
        }
    }
}
