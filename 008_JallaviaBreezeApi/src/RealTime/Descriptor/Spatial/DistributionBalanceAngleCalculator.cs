/*
 * Shared engine for spread-and-balance descriptors: it rates how a per-pixel value is spread over
 * an object's bounding box and where its weight leans. Calculate calls the subclass's Prepare
 * once, splits the box into a cols x rows grid of buckets, and drops each object pixel into every
 * bucket whose range holds it. Each bucket then adds value-weighted pixel centres into a shared
 * mass centre. From this come distribution (mean bucket average over the highest), balance (1
 * minus the mass-centre offset over a reference distance) and a compass angle, where 360 means
 * centred.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using static System.MathF;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial
{
    public abstract class DistributionBalanceAngleCalculator
    {
        /// <summary>
        /// Eight direction labels in 45° steps from 0°: Compass runs clockwise from north, Degree
        /// counter-clockwise from east.
        /// </summary>
        public sealed class DegreeType
        {
            public static readonly DegreeType Compass = new DegreeType(InnerEnum.Compass, "N", "NE", "E", "SE", "S", "SW", "W", "NW");
            public static readonly DegreeType Degree = new DegreeType(InnerEnum.Degree, "E", "NE", "N", "NW", "W", "SW", "S", "SE");

            /// <summary>
            /// Filled by the static constructor; the field initialisers above have already created
            /// both members by then.
            /// </summary>
            public static List<DegreeType> Values { get; } = new List<DegreeType>();

            public string[] Directions { get; }
            public readonly InnerEnum Value;
            
            //with parameters
            internal DegreeType(InnerEnum value, params string[] inDirections)
            {
                Value = value;
                Directions = inDirections;
            }
            
            public override string ToString()
            {
                return Value.ToString();
            }

            static DegreeType()
            {
                Values.Add(Compass);
                Values.Add(Degree);
            }

            public enum InnerEnum
            {
                Compass,
                Degree
            }

        }

        public enum DistType
        {
            MaxDist
        }

        internal protected abstract void Prepare(Sample parentSample, RtFrameStackList frameStackList,
            ISpatialObject spatialObjec);

        /// <summary>
        /// GridBucket calls this with the pixel's absolute Y first and X second; overrides name
        /// their parameters (yi, xi) to match.
        /// </summary>
        internal protected abstract float GetNormalizedValue(int xi, int yi);

        public virtual float[] Calculate(Sample parentSample, RtFrameStackList frameStackList, ISpatialObject spatialObject, int[] grid, DistType distType)
        {
            var boundingBox = spatialObject.BoundingBox;
            // The grid is read as {cols, rows}, and CreateGridBuckets takes (rows, columns), so
            // grid[0] splits the width.
            var cols = grid[0];
            var rows = grid[1];
            var massCenter = new float[2];
            var total = 0;
            // Prepare runs before any bucket is created or evaluated, because bucket Calculate
            // reads GetNormalizedValue.
            Prepare(parentSample, frameStackList, spatialObject);
            // The object's centre relative to the bounding box, the same frame the buckets use for
            // pixel centres.
            var centerPoint = new RtPixelFloat(spatialObject.CenterPoint.X - boundingBox.X, spatialObject.CenterPoint.Y - boundingBox.Y);
            var maxDistSquare = 0.0;
            var buckets = CreateGridBuckets(boundingBox, rows, cols);
            // Each pixel is offered to every bucket. Ranges are half-open, but SplitLength rounds
            // widths up, so a pixel can fall into two neighbouring buckets and count in both.
            spatialObject.ForEveryPixel((x, y) =>
            {
                foreach (var bucket in buckets)
                {
                    bucket.AddPixelIfWithinBounds(x, y);
                }
            });
            foreach (var bucket in buckets)
            {
                bucket.Calculate(massCenter, centerPoint, boundingBox);
                maxDistSquare = Math.Max(bucket.MaxDistSquare, maxDistSquare);
                // Each bucket total is truncated before summing; for example, a bucket total of
                // 2.7 adds 2.
                total += (int)bucket.TotalValue;
            }
            if (total > 0)
            {
                massCenter[0] /= total;
                massCenter[1] /= total;
            }
            float maxDist;
            if (distType.Equals(DistType.MaxDist))
            {
                // Largest distance of any pixel centre from the object centre, taken over all
                // buckets.
                maxDist = Sqrt((float)maxDistSquare); //Convert to euclidean distance
            }
            else
            {
                // Radius of a circle whose area equals the object's pixel count.
                maxDist = Sqrt(spatialObject.PixelCount / PI);
            }
            var xDist = (float)(massCenter[0] - centerPoint.X);
            var yDist = (float)(massCenter[1] - centerPoint.Y);
            // Example: a mass-centre offset of (3, 4) is 5 pixels; with maxDist 10 the balance is
            // 0.5, and an offset of 0 gives 1.
            var balance = CalculateBalance(xDist, yDist, maxDist);
            var distribution = CalculateDistribution(buckets);
            var angle = CalculateAngle(balance, xDist, yDist, DegreeType.Compass);
            return new[] { distribution, balance, angle};
        }

        /// <summary>
        /// Mean of all bucket averages divided by the largest one, so 1 means every bucket averages
        /// the same; for example, averages 1, 1 and 0.5 give 0.833. Empty buckets keep an average
        /// of 0 and still count in n.
        /// </summary>
        private static float CalculateDistribution(IList<GridBucket> buckets)
        {
            var n = buckets.Count;
            double max = 0;
            var avg = 0.0;
            var first = true;
            foreach (var bucket in buckets)
            {
                var bucketAvg = bucket.AverageValue;
                if (first)
                {
                    max = bucketAvg;
                    first = false;
                }
                else if (bucketAvg > max)
                {
                    max = bucketAvg;
                }
                avg += bucketAvg - 0.0;
            }

            avg /= n;
            // A zero mean, for example no value anywhere, counts as an even spread and returns 1.
            if (avg <= 0)
            {
                return 1;
            }

            return (float) (avg / (max - 0.0));
        }

        private static float CalculateBalance(float xdist, float ydist, float maxDistance)
        {
            var dist = Math.Sqrt(xdist * xdist + ydist * ydist);
            return (float) (1 - dist / maxDistance);
        }

        private static float CalculateAngle(float balance, double xdist, double ydist, DegreeType degreeType)
        {
            // A balance within 0.001 of 1 means the mass centre sits on the object centre; 360
            // marks that case, and ToDirection maps it to "C".
            if (Math.Abs(balance - 1) < 0.001)
            {
                return 360f;
            }

            // Pixel y grows downward, so it is negated to get a mathematical angle counted
            // counter-clockwise from east.
            var rad = Math.Atan2(-ydist, xdist);
            var deg = (float) (rad * 180d / Math.PI);
            if (degreeType.Equals(DegreeType.Compass))
            {
                // Compass turns it into degrees clockwise from north. A mass centre straight above
                // gives 90 - 90 = 0 (N) and one to the right gives 90 (E). One to the left gives
                // 90 - 180 = -90, which is wrapped below to 270 (W).
                deg = 90 - deg;
            }

            if (deg < 0)
            {
                deg = deg + 360;
            }

            return deg;
        }

        public static string FormatDirection(float balanceAngle)
        {
            var buf = new StringBuilder();
            // Only real angles get a numeric prefix; 100.7 becomes "100° E", while 360 gives just
            // "C".
            if (balanceAngle < 360)
            {
                buf.Append((int)balanceAngle);
                buf.Append("°");
                buf.Append(" ");
            }
            buf.Append(ToDirection(balanceAngle, DegreeType.Compass));
            return buf.ToString();
        }

        public static string ToDirection(float balanceAngle, DegreeType degreeType)
        {
            if (Math.Abs(balanceAngle - 360) < 0.001)
            {
                return "C";
            }

            // Each label covers a 45° sector centred on its angle. The loop starts at the second
            // label, so angles from 337.5 up to 22.5 fall through to the first label.
            double low = 22.5;
            var directions = degreeType.Directions;
            for (var i = 1; i < directions.Length; i++)
            {
                if (balanceAngle >= low && balanceAngle < low + 45)
                {
                    return directions[i];
                }

                low += 45;
            }

            return directions[0];
        }

        private IList<GridBucket> CreateGridBuckets(RtRectangle boundingBox, int rows, int columns)
        {
            var xLenthOffsets = SplitLength(boundingBox.X, boundingBox.Width, columns);
            var yLenthOffsets = SplitLength(boundingBox.Y, boundingBox.Height, rows);
            var buckets = new List<GridBucket>();
            // Buckets are listed row by row, top to bottom, and each row left to right.
            foreach (var yLenthOffset in yLenthOffsets)
            {
                foreach (var xLenthOffset in xLenthOffsets)
                {
                    // Each offset pair is {start, length}, so the arguments are width, height, x
                    // start and y start.
                    buckets.Add(new GridBucket(this, xLenthOffset[1], yLenthOffset[1], xLenthOffset[0], yLenthOffset[0]));
                }
            }
            return buckets;
        }

        public virtual int[][] SplitLength(int offset, int length, int count)
        {
            // Example: offset 0, length 10 and count 3 give a step of 3.33 and a width of
            // ceil(3.33) = 4. The starts are then 0, 3 and 6, giving ranges [0,4), [3,7) and
            // [6,10).
            var lengthOffsets = RectangularArrays.ReturnRectangularIntArray(count, 2);
            var res = 1.0 * length / count;
            var l = (int) Math.Ceiling(res);
            double o = 0;
            for (var i = 0; i < count; i++)
            {
                lengthOffsets[i][0] = (int) o + offset;
                lengthOffsets[i][1] = l;
                o += res;
            }

            return lengthOffsets;
        }

        /// <summary>
        /// Half-open rectangle [xStart, xEnd) x [yStart, yEnd) in absolute pixel coordinates that
        /// gathers the object pixels inside it.
        /// </summary>
        private sealed class GridBucket
        {
            private readonly DistributionBalanceAngleCalculator _outerInstance;

            public float TotalValue { get; private set; }
            public float AverageValue { get; private set; }

            private readonly int _xStart;
            private readonly int _xEnd;
            private readonly int _yStart;
            private readonly int _yEnd;
            private double _maxDistSquare;
            private readonly IList<Pixel2D> _pixels = new List<Pixel2D>();

            public GridBucket(DistributionBalanceAngleCalculator outerInstance, int bucketWidth, int bucketHeight, int xOffset, int yOffset)
            {
                _outerInstance = outerInstance;
                _xStart = xOffset;
                _xEnd = _xStart + bucketWidth;
                _yStart = yOffset;
                _yEnd = _yStart + bucketHeight;
            }

            public float MaxDistSquare => (float) _maxDistSquare;

            public void Calculate(float[] massCenter, RtPixelFloat centerPoint, RtRectangle boundingBox)
            {
                // An empty bucket keeps TotalValue, AverageValue and MaxDistSquare at 0.
                if (_pixels.Count <= 0)
                {
                    return;
                }

                foreach (var pixel in _pixels)
                {
                    var val = _outerInstance.GetNormalizedValue(pixel.Y, pixel.X);
                    TotalValue += val;
                    var x1 = pixel.X - boundingBox.X;
                    var y1 = pixel.Y - boundingBox.Y;
                    // Adding 0.5 uses the pixel's centre rather than its corner, in box-relative
                    // coordinates.
                    double x = x1 + 0.5;
                    double y = y1 + 0.5;
                    // massCenter is shared by all buckets; the outer Calculate divides it by the
                    // overall total afterwards.
                    massCenter[0] += (float) (x * val);
                    massCenter[1] += (float) (y * val);
                    var xd = x - centerPoint.X;
                    var yd = y - centerPoint.Y;
                    _maxDistSquare = Math.Max(xd * xd + yd * yd, _maxDistSquare);
                }

                AverageValue = TotalValue / _pixels.Count;
            }

            public void AddPixelIfWithinBounds(int x, int y)
            {
                if (Within(x, _xStart, _xEnd) && Within(y, _yStart, _yEnd))
                {
                    _pixels.Add(new Pixel2D(x, y));
                }
            }

            private bool Within(int x, int min, int max)
            {
                return x >= min && x < max;
            }

            public override string ToString()
            {
                return $"[{_xStart}-{_xEnd},{_yStart}-{_yEnd}] {AverageValue}";
            }

            private class Pixel2D : ICloneable
            {
                public readonly int X;
                public readonly int Y;

                public Pixel2D(int x, int y)
                {
                    X = x;
                    Y = y;
                }

                public object Clone()
                {
                    throw new NotSupportedException();
                }

                public override string ToString()
                {
                    return $"{X},{Y}";
                }
            }
        }
    }
}
