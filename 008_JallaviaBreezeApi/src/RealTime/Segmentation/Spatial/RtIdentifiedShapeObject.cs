using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// An object given by a polygon: its pixels are those whose centre lies inside the polygon (edges
/// included), and its border path is the polygon itself.
/// </summary>
public class RtIdentifiedShapeObject : RtIdentifiedObject
{
    public RtIdentifiedShapeObject(List<(int x, int y)> polygon) : base(0)
    {
        var path = Path.Reset();
        foreach (var (x, y) in polygon)
            path.Add(x, y);

        int minX = polygon.Min(p => p.x), maxX = polygon.Max(p => p.x);
        int minY = polygon.Min(p => p.y), maxY = polygon.Max(p => p.y);
        for (var y = minY; y <= maxY; y++)
            for (var x = minX; x <= maxX; x++)
                if (Inside(polygon, x, y))
                    Add(x, y);

        AnalyseObject(new ObjectModes(), keepPath: true);
    }

    private static bool Inside(List<(int x, int y)> polygon, int px, int py)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var (xi, yi) = polygon[i];
            var (xj, yj) = polygon[j];
            // A point on an edge counts as inside.
            var cross = (long)(xj - xi) * (py - yi) - (long)(yj - yi) * (px - xi);
            if (cross == 0 && px >= Math.Min(xi, xj) && px <= Math.Max(xi, xj) && py >= Math.Min(yi, yj) && py <= Math.Max(yi, yj))
                return true;
            if ((yi > py) != (yj > py) && px < (double)(xj - xi) * (py - yi) / (yj - yi) + xi)
                inside = !inside;
        }
        return inside;
    }
}
