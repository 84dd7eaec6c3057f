/*
 * Cuts from a base area the band of pixels lying between two fractions of its principal axis. The
 * axis is derived from the pixel mask. The centroid and second moments give an orientation angle.
 * Projecting every pixel onto that direction gives the two axis ends, ordered so the centroid lies
 * in the first half. The result is cached on the base area. Perform interpolates the band's start
 * and end on that axis and walks between them. At each step it collects contiguous mask pixels
 * perpendicular to the axis, then shifts the collected object from bounding-box to image
 * coordinates and analyses it.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;
using System.Collections.Concurrent;
using System.Drawing;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

public class AxisPercentageSegmentation : AbstractSegmentation
{
    private readonly NumberRangeParameter _rangeParameter;

    public AxisPercentageSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        // The range is a pair of fractions of the axis length measured from StartPoint, 0.0 to 1.0
        // by default.
        AddParameter(_rangeParameter = new NumberRangeParameter("range", 0.0, 1.0));
        AddOutput("value");
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        SpatialObjectList objectList = new SpatialObjectList();

        // An unset bound reads as 0.0.
        double from = _rangeParameter.ValueLow.GetValueOrDefault();
        double to = _rangeParameter.ValueHigh.GetValueOrDefault();

        RtRectangle boundingBox = baseArea.BoundingBox;
        bool[,] pixelPresence = baseArea.PixelPresence();

        /* Get Rotation Degrees */
        if (baseArea.AxisPercentages == null)
        {
            baseArea.AxisPercentages = CalculateAxisPercentages(pixelPresence, boundingBox.Width, boundingBox.Height);
        }
        var axisPercentages = baseArea.AxisPercentages;
        double startRad = (axisPercentages.Rad);

        /* Segmentation Start */
        Point startPoint = CalculatePointOnLine(axisPercentages.StartPoint, axisPercentages.EndPoint, from);
        Point endPoint = CalculatePointOnLine(axisPercentages.StartPoint, axisPercentages.EndPoint, to);

        /* Segment (RtIdentifiedObject) Generation */
        RtIdentifiedObject segment = CollectPixelCoordinatesInSegment(pixelPresence,
            startPoint,
            endPoint,
            startRad,
            boundingBox.Width,
            boundingBox.Height);
        // Coordinates were collected relative to the bounding box, because the mask is indexed
        // from 0, so they are shifted by its origin.
        segment.PointList.Translate(boundingBox.X, boundingBox.Y);
        segment.AnalyseObject(ObjectModes, false);
        objectList.Add(segment);

        return objectList;
    }

    public static AxisPercentages CalculateAxisPercentages(bool[,] pixelPresence, int width, int height)
    {
        /* Segmentation Definition Parameters */
        var massCenter = CalculateMassCenter(pixelPresence, width, height);
        var mcRad = CalculateFilletAngle(pixelPresence, width, height, massCenter);

        var (startPoint, endPoint) = CalculateAxisLineThroughCenter(massCenter, mcRad, width, height, pixelPresence);

        return new AxisPercentages(massCenter, mcRad, startPoint, endPoint);
    }

    public record AxisPercentages(PointF MC, double Rad, Point StartPoint, Point EndPoint);

    /// <summary>
    /// Mean x and y of present pixels; with no present pixels count is 0 and the float division
    /// yields NaN.
    /// </summary>
    public static PointF CalculateMassCenter(bool[,] pixelPresence, int width, int height)
    {
        long numerator_mx = 0, numerator_my = 0, count = 0;
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                // The mask is indexed [x, y], not [row, column].
                if (pixelPresence[x, y])
                {
                    numerator_mx += x;
                    numerator_my += y;
                    count++;
                }
            }
        }
        return new PointF((float)numerator_mx / count, (float)numerator_my / count);
    }

    public static double CalculateFilletAngle(bool[,] pixelPresence, int width, int height, PointF mc)
    {
        double sum_x_y = 0, sum_x_minus_mx_sq = 0, sum_y_minus_my_sq = 0;
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                if (pixelPresence[x, y])
                {
                    double x_minus_mx = x - mc.X;
                    double y_minus_my = y - mc.Y;

                    sum_x_y += x_minus_mx * y_minus_my;
                    sum_x_minus_mx_sq += x_minus_mx * x_minus_mx;
                    sum_y_minus_my_sq += y_minus_my * y_minus_my;
                }
            }
        }
        // Major-axis angle in radians from the centred second moments. For example, pixels on the
        // diagonal x = y give equal variances and a positive covariance, so atan2(2S, 0) / 2 =
        // π/4.
        return Math.Atan2(2 * sum_x_y, sum_x_minus_mx_sq - sum_y_minus_my_sq) / 2;
    }

    public static (Point StartPoint, Point EndPoint) CalculateAxisLineThroughCenter(PointF mc, double angle,
        int width, int height, bool[,] pixelPresence)
    {
        var from = angle;

        double cos_angle = Math.Cos(from);
        double sin_angle = Math.Sin(from);

        double minProjection = double.MaxValue, maxProjection = double.MinValue;
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                if (pixelPresence[x, y])
                {
                    double x_prime = x - mc.X;
                    double y_prime = y - mc.Y;
                    // Signed distance of the pixel along the unit axis direction; the minimum and
                    // maximum give the object's extent on both sides of the centroid.
                    double projection = x_prime * cos_angle + y_prime * sin_angle;
                    if (projection < minProjection) minProjection = projection;
                    if (projection > maxProjection) maxProjection = projection;
                }
            }
        }

        // The int casts truncate toward zero, so the ends can be off by up to one pixel.
        var startPoint = new Point((int)(mc.X + minProjection * cos_angle), (int)(mc.Y + minProjection * sin_angle));
        var endPoint = new Point((int)(mc.X + maxProjection * cos_angle), (int)(mc.Y + maxProjection * sin_angle));

        /* ensure percentages 0% <= PercentStart <= 50% <= PercentEnd <= 100% */
        var pos1 = CalculatePositionPercentage(mc, startPoint, endPoint, from);
        if (pos1 > 0.5)
            (startPoint, endPoint) = (endPoint, startPoint);

        return (startPoint, endPoint);
    }

    /// <summary>
    /// Returns a percentage (abstraction) of given point from start to endpoint
    /// 0.0: start point
    /// 0.5: middle
    /// 1.0: end point
    /// </summary>
    /// <param name="givenPoint"></param>
    /// <param name="startPoint"></param>
    /// <param name="endPoint"></param>
    /// <param name="rad"></param>
    /// <returns></returns>
    public static double CalculatePositionPercentage(PointF givenPoint, Point startPoint, Point endPoint, double rad)
    {
        int lineDx = endPoint.X - startPoint.X;
        int lineDy = endPoint.Y - startPoint.Y;
        // When the two points coincide the length is 0 and the division below yields Infinity or
        // NaN rather than throwing.
        double lineLength = Math.Sqrt(lineDx * lineDx + lineDy * lineDy);

        double pointDx = givenPoint.X - startPoint.X;
        double pointDy = givenPoint.Y - startPoint.Y;

        double cos_angle = Math.Cos(rad);
        double sin_angle = Math.Sin(rad);
        double x_prime = pointDx * cos_angle + pointDy * sin_angle;

        // Abs makes the result non-negative whichever way the angle points relative to the line.
        return Math.Abs(x_prime / lineLength);
    }

    public static Point CalculatePointOnLine(Point startPoint, Point endPoint, double t)
    {
        // Linear interpolation; t outside 0 to 1 extrapolates. For example, (0,0) to (10,4) with t
        // = 0.25 gives (2.5, 1), and Math.Round's default banker's rounding turns that into (2,
        // 1).
        double px = startPoint.X + t * (endPoint.X - startPoint.X);
        double py = startPoint.Y + t * (endPoint.Y - startPoint.Y);
        return new Point((int)Math.Round(px), (int)Math.Round(py));
    }

    /// <summary>
    /// Aggregates available pixel coordinates in given segment
    /// </summary>
    /// <param name="pixelPresence"></param>
    /// <param name="startPoint"></param>
    /// <param name="endPoint"></param>
    /// <param name="rad"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <returns></returns>
    private static RtIdentifiedObject CollectPixelCoordinatesInSegment(bool[,] pixelPresence, Point startPoint,
        Point endPoint, double rad, int width, int height)
    {
        RtIdentifiedObject segment = new RtIdentifiedObject(0);

        /* Sample along the line [from, to] */
        double cos_orthogonal = Math.Cos(rad + Math.PI / 2);
        double sin_orthogonal = Math.Sin(rad + Math.PI / 2);

        double dx = endPoint.X - startPoint.X;
        double dy = endPoint.Y - startPoint.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // One step per whole pixel of line length; a zero-length line gives a single sample at the
        // start.
        int steps = (int)length;

        for (int step = 0; step <= steps; step++)
        {
            double t = steps == 0 ? 0.0 : (double)step / steps;
            int baseX = (int)(startPoint.X + t * dx);
            int baseY = (int)(startPoint.Y + t * dy);

            /* Expand in both orthogonal directions around the main line. */
            ExpandAndCollectPixels(baseX, baseY, cos_orthogonal, sin_orthogonal, pixelPresence, segment, width, height);
        }

        return segment;
    }

    /// <summary>
    /// Expand outward until no more true values
    /// </summary>
    /// <param name="centerX"></param>
    /// <param name="centerY"></param>
    /// <param name="cosOrthogonal"></param>
    /// <param name="sinOrthogonal"></param>
    /// <param name="pixelPresence"></param>
    /// <param name="segment"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    private static void ExpandAndCollectPixels(int centerX, int centerY, double cosOrthogonal, double sinOrthogonal,
        bool[,] pixelPresence, RtIdentifiedObject segment, int width, int height)
    {
        int maxExpansion = Math.Max(width, height);
        // Expansion stops at the first offset where neither side hits a present pixel, so a gap in
        // the mask ends the scan even if pixels lie beyond it. The same coordinate may reach
        // segment.Add from several steps.
        for (int expansion = 0; expansion < maxExpansion; expansion++)
        {
            /* Expand in both directions along the orthogonal vector */
            bool foundPositive = AddPixelIfPresent(centerX, centerY, -expansion, cosOrthogonal, sinOrthogonal, pixelPresence, segment, width, height);
            // Skipped at expansion 0 so the centre pixel is checked only once.
            bool foundNegative = expansion != 0 && AddPixelIfPresent(centerX, centerY, expansion, cosOrthogonal, sinOrthogonal, pixelPresence, segment, width, height);

            /* If neither direction found pixels, break to avoid infinite expansion. */
            if (!foundPositive && !foundNegative)
            {
                break;
            }
        }
    }

    private static bool AddPixelIfPresent(int baseX, int baseY, int offset, double cosOrthogonal, double sinOrthogonal,
        bool[,] pixelPresence, RtIdentifiedObject segment, int width, int height)
    {
        // Offset along the perpendicular direction, truncated to whole pixels.
        int x = (int)(baseX + offset * cosOrthogonal);
        int y = (int)(baseY + offset * sinOrthogonal);

        /* Check if pixel coordinates are within bounds */
        if (x < 0 || x >= width || y < 0 || y >= height)
            return false;

        /* If the pixel is present, add its coordinates to the segment list */
        if (pixelPresence[x, y])
        {
            segment.Add(x, y);
            return true;
        }
        return false;
    }


    public class Rhombus
    {
        private readonly Point[] vertices; //Stores corner points of the rhombus.
        public Rhombus(Point[] vertices)
        {
            this.vertices = vertices;
        }

        /// <summary>
        /// A point counts as inside when no edge has it strictly on the negative side, so points on
        /// an edge are accepted and the vertex winding decides which side is inside.
        /// </summary>
        public bool Contains(Point p)
        {
            int px = p.X;
            int py = p.Y;

            /* Efficient test using cross products to check if point p lies inside the quadrilateral. */
            for (int i = 0; i < vertices.Length; i++)
            {
                var A = vertices[i];
                var B = vertices[(i + 1) % vertices.Length];

                int cross = CrossProductSign(A, B, px, py);
                if (cross < 0)
                    return false; // Point is outside
            }
            return true; // Point is inside
        }

        /// <summary>
        /// Returns Sign of Cross Product for Polygon Orientation [-1,0,1]
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="px"></param>
        /// <param name="py"></param>
        /// <returns></returns>
        private static int CrossProductSign(Point A, Point B, int px, int py)
        {
            // Sign of the 2D cross product of edge AB and AP. For example, A(0,0), B(4,0) and
            // P(1,2) give 4*2 - 0*1 = 8, so the sign is 1.
            return Math.Sign((B.X - A.X) * (py - A.Y) - (B.Y - A.Y) * (px - A.X));
        }

    }

    public class AxisPercentageSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new AxisPercentageSegmentation(this);
        }

        public override string Name => "AxisPercentageSegmentation";
    }
}
