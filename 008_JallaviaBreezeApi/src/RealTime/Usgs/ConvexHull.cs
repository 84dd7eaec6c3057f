/*
 * Computes the upper convex hull of points that are given in ascending X order. Starting from the
 * first point, each step scans all later points and keeps the one that leaves every remaining
 * point on or below the line from the current point. Because the comparison is >=, collinear
 * candidates resolve to the farthest point, and the walk ends at the last point.
 */
namespace Jallavia.Breeze.Api.RealTime.Usgs
{
    public static class ConvexHull
    {
        public static List<Point> Compute(List<Point> points)
        {
            var hull = new List<Point>();

            int count = points.Count;
            Point current = points[0];
            var numberOfCurrentPoint = 0;

            while (true)
            {
                hull.Add(current);

                if (numberOfCurrentPoint == count - 1)
                {
                    break;
                }

                Point convex = points[numberOfCurrentPoint];
                for (int i = numberOfCurrentPoint + 1; i < count; i++)
                {
                    var right = points[i];
                    if (Ccw(current, convex, right) >= 0)
                    {
                        convex = right;
                        numberOfCurrentPoint = i;
                    }
                }

                if (convex.X < current.X)
                {
                    break;
                }
                current = convex;
            }

            return hull;
        }

        /// <summary>
        /// Sign of the cross product: +1 when p3 lies left of the line p1→p2 (above it, for rising
        /// X) and 0 when the three points are collinear.
        /// </summary>
        private static float Ccw(Point p1, Point p2, Point p3) => float.Sign((p2.X - p1.X) * (p3.Y - p1.Y) - (p3.X - p1.X) * (p2.Y - p1.Y));

        public readonly record struct Point(int X = 0, float Y = 0);
    }
}
