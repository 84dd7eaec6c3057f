/*
 * Classifies a spatial object by weighted majority vote over the class index stored in row 0 of
 * each pixel's model frame. Each pixel adds a weight, chosen by its z value from the factor array,
 * to its class's sum, and the excluded no-class index is skipped. Optional groups fold several
 * classes into one, and the class with the largest sum wins. AnalyseAndGetMedianValues runs the
 * same vote while also collecting the values of chosen frame rows and returning their medians. The
 * sum and frame buffers are instance fields, reset and reused on each call, so every call on one
 * instance shares them.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    public sealed class PixelClassification
    {
        /// <summary>
        /// Holds one sum per class index, sized to cover both the category's maximum size and its
        /// class count.
        /// </summary>
        private readonly float[] _classFactorSum;

        private RtModelFrame[]? _modelFrames;
        private readonly int _maxZ;
        private readonly int _noClassIndex;
        private readonly Analyse _analyse;
        private readonly float[] _factorArray;

        public PixelClassification(Analyse analyse, CategoryFactor category, float[] factorArray, bool includeNoClass = false)
        {
            _analyse = analyse;
            // A null or empty factor array becomes [1], so every pixel then weighs 1.
            _factorArray = factorArray != null && factorArray.Length > 0 ? factorArray : [1];
            _classFactorSum = new float[Math.Max(category.MaxSize(), category.ClassCount)];
            _maxZ = _factorArray.Length - 1;
            // With includeNoClass the excluded index is -1, so the category's no-class index is
            // counted like any other class.
            _noClassIndex = includeNoClass ? -1 : category.GetNoClassIndex();
        }

        public float Analyse(RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject, int[][]? group = null)
        {
            // The buffer is reallocated only when the frame count changes; otherwise the existing
            // array is passed to ModelFrameArray again.
            if (_modelFrames == null || _modelFrames.Length != framesAndRefs.Frames.Count)
            {
                _modelFrames = new RtModelFrame[framesAndRefs.Frames.Count];
            }
            framesAndRefs.Frames.ModelFrameArray(_analyse, _modelFrames);

            // The sums persist from the previous call, so they must be zeroed first.
            for (int i = 0; i < _classFactorSum.Length; i++)
            {
                _classFactorSum[i] = 0;
            }
            spatialObject.ForEveryPixelWithZ((x, y, z) =>
            {
                if (y < _modelFrames.Length)
                {
                    var frame = _modelFrames[y];
                    if (frame != null)
                    {
                        // The row 0 value is truncated to int, and indices beyond the sum array
                        // are ignored.
                        int classIndex = (int)frame[(WavelengthIndex)0, (PixelIndex)x];
                        if (classIndex != _noClassIndex && classIndex < _classFactorSum.Length)
                        {
                            // With factors [1, 0.5], z 1 uses index 0 (weight 1), z 3 clamps 2 to
                            // 1 (weight 0.5), and z 0 clamps -1 to 0.
                            _classFactorSum[classIndex] += _factorArray[Math.Clamp(z - 1, 0, _maxZ)];
                        }
                    }
                }
            });

            // Handle class 'groups'
            if (group != null)
            {
                // group[i] lists classes whose sums move into class i, and each moved sum is
                // zeroed. Groups are applied in order, so a later group can take sums an earlier
                // one collected.
                for (int i = 0; i < group.Length; i++)
                {
                    var indices = group[i];
                    if (indices != null && i < _classFactorSum.Length)
                    {
                        for (int row = 0; row < indices.Length; row++)
                        {
                            var index = indices[row];
                            if (index < _classFactorSum.Length)
                            {
                                _classFactorSum[i] += _classFactorSum[index];
                                _classFactorSum[index] = 0;
                            }
                        }
                    }
                }
            }

            return MaxClass();
        }

        private float MaxClass()
        {
            // Ties keep the lowest index, and when no sum is positive, class 0 is returned.
            float max = 0;
            float maxClass = 0;

            for (int i = 0; i < _classFactorSum.Length; i++)
            {
                if (_classFactorSum[i] > max)
                {
                    maxClass = i;
                    max = _classFactorSum[i];
                }
            }

            return maxClass;
        }

        public (float classIndex, float[] medianValues) AnalyseAndGetMedianValues(int[] indices, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject, int[][]? group = null)
        {
            if (_modelFrames == null || _modelFrames.Length != framesAndRefs.Frames.Count)
            {
                _modelFrames = new RtModelFrame[framesAndRefs.Frames.Count];
            }
            framesAndRefs.Frames.ModelFrameArray(_analyse, _modelFrames);

            // Clear class counter
            Array.Clear(_classFactorSum, 0, _classFactorSum.Length);

            var values = new List<float>[indices.Length];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = new List<float>();
            }
            spatialObject.ForEveryPixelWithZ((x, y, z) =>
            {
                if (y >= _modelFrames.Length)
                {
                    return;
                }
                var frame = _modelFrames[y];
                if (frame == null)
                {
                    return;
                }
                int classIndex = (int)frame[(WavelengthIndex)0, (PixelIndex)x];
                if (classIndex != _noClassIndex && classIndex < _classFactorSum.Length)
                {
                    _classFactorSum[classIndex] += _factorArray[Math.Clamp(z - 1, 0, _maxZ)];
                }
                for (int dataIndex = 0; dataIndex < indices.Length; dataIndex++)
                {
                    var frameDataIndex = indices[dataIndex];
                    // Rows the frame lacks are skipped, so the lists can differ in length.
                    if (frameDataIndex < frame.Rows.Value)
                    {
                        values[dataIndex].Add(frame[(WavelengthIndex)frameDataIndex, (PixelIndex)x]);
                    }
                }
            }); 

            // Handle class 'groups'
            if (group != null)
            {
                for (int i = 0; i < group.Length; i++)
                {
                    var groupIndex = group[i];
                    if (groupIndex != null && i < _classFactorSum.Length)
                    {
                        foreach (var index in groupIndex)
                        {
                            if (index < _classFactorSum.Length)
                            {
                                _classFactorSum[i] += _classFactorSum[index];
                                _classFactorSum[index] = 0;
                            }
                        }
                    }
                }
            }

            var medianValues = new float[indices.Length];
            for (int i = 0; i < values.Length; i++)
            {
                // AsSpan exposes the list's own storage, so sorting needs no copy.
                var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(values[i]);
                if (!span.IsEmpty)
                {
                    span.Sort();
                    int m = span.Length / 2;
                    // An odd count takes the middle value, and an even count averages the two
                    // middle ones: [1,3,5,7] gives (3+5)/2 = 4. An empty list leaves the median at
                    // 0.
                    medianValues[i] = span.Length % 2 != 0 ? span[m] : (span[m - 1] + span[m]) / 2;
                }
            }

            return (MaxClass(), medianValues);
        }
    }
}
