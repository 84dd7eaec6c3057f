
/*
 * Divides spectral samples by a straight-line continuum so that absorption features become ratios
 * near 1. The feature overload averages the left and right shoulder samples and fits the line over
 * their average wavelengths. The index overload draws the line between two single samples and uses
 * the sample index as x. RemoveContinuumWithConvexHull takes the upper hull of one column and
 * applies the index overload to each hull segment, writing the pieces one after another into a
 * single output. Every method writes into a caller-owned span starting at pos and stops at the end
 * of that span.
 */
namespace Jallavia.Breeze.Api.RealTime.Usgs
{
    public static class ContinuumRemoval
    {
        /// <summary>
        /// Data is column-major: columnOffset selects the pixel's column, and feature positions are
        /// row indices within it. Nothing is written when the feature is null or a shoulder range
        /// is inverted.
        /// </summary>
        public static void RemoveContinuum(ReadOnlySpan<float> matrixData, UsgsReference.AbstractFeature feature, Span<float> crData, int columnOffset = 0, int pos = 0)
        {
            if (feature == null || feature.LeftMaxPos < feature.LeftMinPos || feature.RightMaxPos < feature.RightMinPos)
            {
                return;
            }

            double left = 0;
            for (int i = feature.LeftMinPos; i <= feature.LeftMaxPos; i++)
            {
                left += matrixData[columnOffset + i];
            }
            // Mean of the left shoulder; for example, values 0.4 and 0.6 at positions 10 and 11
            // give left 0.5.
            left /= ((feature.LeftMaxPos - feature.LeftMinPos) + 1);
            double right = 0;
            for (int i = feature.RightMinPos; i <= feature.RightMaxPos; i++)
            {
                right += matrixData[columnOffset + i];
            }
            right /= ((feature.RightMaxPos - feature.RightMinPos) + 1);
            // The slope uses the shoulders' average wavelengths as x, so equal wavelengths leave
            // the output untouched instead of dividing by zero.
            float deltaX = feature.RightAvgwl - feature.LeftAvgwl;
            if (deltaX == 0)
            {
                return;
            }
            double deltaY;
            double beta, alfa;
            deltaY = right - left;
            // The line y = alfa + beta*wavelength passes through (LeftAvgwl, left) and
            // (RightAvgwl, right); for example, left 0.5 at 1.0 and right 0.7 at 2.0 give beta 0.2
            // and alfa 0.3.
            alfa = left - (deltaY / deltaX) * feature.LeftAvgwl;
            beta = deltaY / deltaX;
            var continuumWavelength = feature.ContinuumWavelength;
            // The output index pos advances with the sample index i, and ContinuumWavelength is
            // indexed by pos rather than i, so it must line up with the output starting at pos.
            for (int i = feature.LeftMinPos; i <= feature.RightMaxPos; ++i)
            {
                if (pos >= crData.Length)
                {
                    break;
                }
                double temp = beta * continuumWavelength[pos] + alfa;
                // A zero continuum yields 1, meaning no absorption, rather than a division by
                // zero.
                if (temp == 0)
                {
                    crData[pos] = (float)1.0;
                }
                else
                {
                    crData[pos] = (float)(matrixData[columnOffset + i] / temp);
                }
                ++pos;
            }
        }

        /// <summary>
        /// Here x is the sample index itself, and the line joins the column's values at startIndex
        /// and endIndex; both ends must lie inside data and startIndex must be below endIndex.
        /// </summary>
        public static void RemoveContinuum(Span<float> data, int startIndex, int endIndex, Span<float> continuumRemovedValues, int columnOffset = 0, int pos = 0)
        {
            if (data.IsEmpty || continuumRemovedValues.IsEmpty || startIndex >= endIndex)
            {
                return;
            }
            if (columnOffset + startIndex < 0 || columnOffset + endIndex >= data.Length)
            {
                return;
            }

            double left = data[columnOffset + startIndex];
            double right = data[columnOffset + endIndex];

            double deltaY = right - left;
            var deltaX = endIndex - startIndex;

            double beta = deltaY / deltaX;
            // For example, left 2 at index 4 and right 4 at index 8 give beta 0.5 and alfa 0, so
            // index 6 has continuum 3.
            double alfa = left - beta * startIndex;

            for (var i = startIndex; i <= endIndex; ++i)
            {
                if (pos >= continuumRemovedValues.Length)
                {
                    break;
                }
                double temp = beta * i + alfa;
                if (temp == 0)
                {
                    continuumRemovedValues[pos] = 1f;
                }
                else
                {
                    continuumRemovedValues[pos] = (float)(data[columnOffset + i] / temp);
                }

                ++pos;
            }
        }

        /// <summary>
        /// p selects the column, which starts at p*rowCount. endIndex is clamped to the last row,
        /// and fewer than two samples, or a column that does not fit in data, leave the output
        /// untouched.
        /// </summary>
        public static void RemoveContinuumWithConvexHull(Span<float> data, int startIndex, int endIndex, Span<float> continuumRemovedData, int rowCount, int p = 0)
        {
            if (data.IsEmpty || continuumRemovedData.IsEmpty || rowCount <= 0 || startIndex >= rowCount)
            {
                return;
            }
            if (endIndex >= rowCount)
            {
                endIndex = rowCount - 1;
            }
            if (endIndex - startIndex < 1)
            {
                return;
            }
            var columnOffset = p * rowCount;
            if (columnOffset + endIndex >= data.Length)
            {
                return;
            }

            var points = new List<ConvexHull.Point>(endIndex - startIndex + 1);
            for (int i = startIndex; i <= endIndex; i++)
            {
                points.Add(new ConvexHull.Point(i, data[columnOffset + i]));
            }
            List<ConvexHull.Point> hullPoints;

            // Hull points come back in rising X order, starting at startIndex.
            hullPoints = ConvexHull.Compute(points);
            if (hullPoints is not { Count: > 1 })
            {
                return;
            }

            for (int i = 1; i < hullPoints.Count; ++i)
            {
                var left = hullPoints[i - 1];
                var right = hullPoints[i];

                // Each segment writes from its left X minus the first hull X, so neighbouring
                // segments overwrite their shared endpoint and the output covers the range in
                // order; for example, hull X 3, 7, 12 writes to output slots 0..4 and then 4..9.
                RemoveContinuum(data, left.X, right.X, continuumRemovedData, columnOffset, left.X - hullPoints[0].X);
            }
            // The final slot of the output span is set to 1 regardless of how many samples were
            // written.
            continuumRemovedData[continuumRemovedData.Length - 1] = 1;
        }
    }
}
