/*
 * Removes overlapping detections by greedy non-maximum suppression. Predictions are sorted by
 * descending score and their edges and areas are cached in parallel arrays indexed by sorted
 * position. Each box that is still unsuppressed is kept as a Prediction, and every later box whose
 * intersection-over-union with it reaches the threshold is then marked suppressed. NmsSuppress2
 * runs the same greedy procedure on arrays rented from the shared pool, and tests blocks of
 * candidates for disjointness with Vector<float> before computing IoU one lane at a time.
 */
using System.Drawing;
using static Jallavia.Breeze.Api.RealTime.Segmentation.Onnx.IModelProcessing;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.ONNX
{
    public static class DnnUtils
    {
        /// <summary>
        /// Returns the kept predictions in descending score order, each carrying its box edges,
        /// score, class and mask weights; empty input gives an empty array.
        /// </summary>
        public static IReadOnlyList<Prediction> NmsSuppress(
            IEnumerable<DnnPrediction> items,
            float iouThreshold)
        {
            // A List argument is used directly, so the caller's list is sorted in place; any other
            // sequence is first copied into a new list.
            var list = items as List<DnnPrediction> ?? [.. items];

            if (list.Count == 0)
            {
                return Array.Empty<Prediction>();
            }

            // After this sort, a box can only be suppressed by one earlier in the order, which has
            // an equal or higher score; List.Sort is unstable, so the order among equal scores is
            // not fixed.
            list.Sort((a, b) => b.Score.CompareTo(a.Score));

            int n = list.Count;

            float[] left = new float[n];
            float[] top = new float[n];
            float[] right = new float[n];
            float[] bottom = new float[n];
            float[] area = new float[n];
            bool[] suppressed = new bool[n];

            for (int i = 0; i < n; i++)
            {
                RectangleF r = list[i].Rectangle;
                left[i] = r.Left;
                top[i] = r.Top;
                right[i] = r.Right;
                bottom[i] = r.Bottom;
                // Areas are cached once so each pairwise IoU needs only the intersection.
                area[i] = (right[i] - left[i]) * (bottom[i] - top[i]);
            }

            var selected = new List<Prediction>(n);

            for (int i = 0; i < n; i++)
            {
                // A suppressed box is neither kept nor used to suppress others.
                if (suppressed[i])
                {
                    continue;
                }

                DnnPrediction pred = list[i];
                selected.Add(
                    new Prediction
                    {
                        Box = new Box(left[i], top[i], right[i], bottom[i]),
                        Confidence = pred.Score,
                        Label = pred.Class,
                        Weights = pred.MaskWeights
                    });

                // Only later, lower-or-equal-scored boxes are tested against the box just kept.
                for (int j = i + 1; j < n; j++)
                {
                    if (suppressed[j])
                    {
                        continue;
                    }

                    // Separating-axis check: boxes that only touch along an edge count as disjoint
                    // and are skipped.
                    if (right[j] <= left[i] || right[i] <= left[j] ||
                        bottom[j] <= top[i] || bottom[i] <= top[j])
                    {
                        continue;
                    }

                    float x1 = left[j] > left[i] ? left[j] : left[i];
                    float y1 = top[j] > top[i] ? top[j] : top[i];
                    float x2 = right[j] < right[i] ? right[j] : right[i];
                    float y2 = bottom[j] < bottom[i] ? bottom[j] : bottom[i];

                    float iw = x2 - x1;
                    float ih = y2 - y1;
                    if (iw <= 0 || ih <= 0)
                    {
                        continue;
                    }

                    float interArea = iw * ih;
                    // Example: (0,0,10,10) and (5,0,15,10) give an intersection of 5*10=50 and a
                    // union of 100+100-50=150, so IoU is 0.333, and the second box survives a
                    // threshold of 0.5.
                    float iou = interArea / (area[i] + area[j] - interArea);
                    // The comparison is >=, so a threshold of 0 suppresses every later box that
                    // overlaps with positive area.
                    if (iou >= iouThreshold)
                    {
                        suppressed[j] = true;
                    }
                }
            }

            return selected;
        }

        /// <summary>
        /// Branch-only min/max helpers used by NmsSuppress2.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static float Max(float a, float b) => a > b ? a : b;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static float Min(float a, float b) => a < b ? a : b;

        /// <summary>
        /// Produces the same kind of result as NmsSuppress; area is computed as Width*Height, and
        /// right/bottom as Left+Width and Top+Height.
        /// </summary>
        public static IReadOnlyList<Prediction> NmsSuppress2(
            IEnumerable<DnnPrediction> items,
            float iouThreshold)
        {
            var list = items as List<DnnPrediction> ?? [.. items];

            if (list.Count == 0)
            {
                return Array.Empty<Prediction>();
            }

            list.Sort((a, b) => b.Score.CompareTo(a.Score));

            int n = list.Count;
            // Rented arrays may be longer than n; only indices below n are read, because the
            // vector loads stop at n - width.
            float[] left = ArrayPool<float>.Shared.Rent(n);
            float[] top = ArrayPool<float>.Shared.Rent(n);
            float[] right = ArrayPool<float>.Shared.Rent(n);
            float[] bottom = ArrayPool<float>.Shared.Rent(n);
            float[] area = ArrayPool<float>.Shared.Rent(n);
            bool[] suppressed = ArrayPool<bool>.Shared.Rent(n);

            for (int i = 0; i < n; i++)
            {
                RectangleF r = list[i].Rectangle;
                float x = r.Left;
                float y = r.Top;
                float rr = x + r.Width;
                float bb = y + r.Height;
                left[i] = x;
                top[i] = y;
                right[i] = rr;
                bottom[i] = bb;
                area[i] = r.Width * r.Height;
                // The reset is required because rented arrays can hold values left by earlier
                // renters.
                suppressed[i] = false;
            }

            // Capacity is only a hint; the list still grows past 256.
            var selected = new List<Prediction>(Math.Min(n, 256));

            for (int i = 0; i < n; i++)
            {
                if (suppressed[i])
                {
                    continue;
                }

                DnnPrediction pred = list[i];
                selected.Add(
                    new Prediction
                    {
                        Box = new Box(left[i], top[i], right[i], bottom[i]),
                        Confidence = pred.Score,
                        Label = pred.Class,
                        Weights = pred.MaskWeights
                    });

                int j = i + 1;
                int width = Vector<float>.Count;
                int simdEnd = j;

                // The kept box's edges are broadcast to every lane so that a whole block of
                // candidates is compared at once.
                Vector<float> vLeftI = new(left[i]);
                Vector<float> vTopI = new(top[i]);
                Vector<float> vRightI = new(right[i]);
                Vector<float> vBottomI = new(bottom[i]);

                // Example with n=20 and Vector<float>.Count=8: for i=0, blocks start at 1 and 9;
                // 17 > 20-8 ends the loop, and indices 17..19 fall to the scalar tail below.
                for (; simdEnd <= n - width; simdEnd += width)
                {
                    Vector<float> vLeftJ = new(left, simdEnd);
                    Vector<float> vTopJ = new(top, simdEnd);
                    Vector<float> vRightJ = new(right, simdEnd);
                    Vector<float> vBottomJ = new(bottom, simdEnd);

                    // A lane is all ones (nonzero) when that candidate lies fully left, right,
                    // above or below the kept box, under the same edge rule as NmsSuppress.
                    Vector<int> outOfBounds =
                        Vector.LessThanOrEqual(vRightJ, vLeftI) |
                        Vector.LessThanOrEqual(vRightI, vLeftJ) |
                        Vector.LessThanOrEqual(vBottomJ, vTopI) |
                        Vector.LessThanOrEqual(vBottomI, vTopJ);

                    // Suppression state and IoU are still handled one lane at a time; only the
                    // disjointness test is vectorised.
                    for (int k = 0; k < width; k++)
                    {
                        int idx = simdEnd + k;
                        if (suppressed[idx])
                        {
                            continue;
                        }
                        if (outOfBounds[k] != 0)
                        {
                            continue;
                        }

                        float x1 = Max(left[idx], left[i]);
                        float y1 = Max(top[idx], top[i]);
                        float x2 = Min(right[idx], right[i]);
                        float y2 = Min(bottom[idx], bottom[i]);

                        float iw = x2 - x1;
                        float ih = y2 - y1;
                        if (iw <= 0 || ih <= 0)
                        {
                            continue;
                        }

                        float interArea = iw * ih;
                        float iou = interArea / (area[i] + area[idx] - interArea);
                        if (iou >= iouThreshold)
                        {
                            suppressed[idx] = true;
                        }
                    }
                }

                // Scalar tail for the candidates left after the last full vector block, or for all
                // of them when fewer than a vector width remain.
                for (; simdEnd < n; simdEnd++)
                {
                    if (suppressed[simdEnd])
                    {
                        continue;
                    }
                    if (right[simdEnd] <= left[i] || right[i] <= left[simdEnd] ||
                        bottom[simdEnd] <= top[i] || bottom[i] <= top[simdEnd])
                    {
                        continue;
                    }

                    float x1 = Max(left[simdEnd], left[i]);
                    float y1 = Max(top[simdEnd], top[i]);
                    float x2 = Min(right[simdEnd], right[i]);
                    float y2 = Min(bottom[simdEnd], bottom[i]);

                    float iw = x2 - x1;
                    float ih = y2 - y1;
                    if (iw <= 0 || ih <= 0)
                    {
                        continue;
                    }

                    float interArea = iw * ih;
                    float iou = interArea / (area[i] + area[simdEnd] - interArea);
                    if (iou >= iouThreshold)
                    {
                        suppressed[simdEnd] = true;
                    }
                }
            }

            // Arrays are cleared as they go back to the pool.
            ArrayPool<float>.Shared.Return(left, true);
            ArrayPool<float>.Shared.Return(top, true);
            ArrayPool<float>.Shared.Return(right, true);
            ArrayPool<float>.Shared.Return(bottom, true);
            ArrayPool<float>.Shared.Return(area, true);
            ArrayPool<bool>.Shared.Return(suppressed, true);

            return selected;
        }

        /// <summary>
        /// Input detection: Class and Score come from the constructor, Rectangle is set at
        /// initialisation, and MaskWeights is handed to Prediction.Weights as the same array
        /// instance.
        /// </summary>
        public record DnnPrediction(int Class, float Score)
        {
            public RectangleF Rectangle { get; init; }
            public float[] MaskWeights { get; set; } = null!;
        }
    }
}
