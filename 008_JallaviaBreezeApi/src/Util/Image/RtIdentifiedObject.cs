/*
 * Holds one segmented object as a list of pixels, each with an optional Z, and derives its
 * measures on demand. After pixels are added, AnalyseObject must run before the box, centre,
 * extents, orientation, circumference, roundness and regularity hold current values. It builds a
 * boolean mask over the bounding box that the border count and the optional border trace both
 * read. MergeObjects, DecreaseY and CleanUp change the pixels or the position, and the
 * ForEveryPixel methods pass each point's coordinates to a callback.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Util.Image;

/// <summary>
/// An object made of single pixels, as found by a segmentation. AnalyseObject computes its
/// bounding box, centre, size and shape values (and its border when ObjectMode.Border is asked).
/// </summary>
public class RtIdentifiedObject : ISpatialObject
{
    public RtIdentifiedObject(int label)
    {
        Label = label;
    }

    public int Label { get; set; }

    public float Confidence { get; set; } = 1;

    public RtPixelCubeList PointList { get; } = new();

    public RtPathList Path { get; } = new();

    public RtPixelFloat CenterPoint { get; } = new(0, 0);

    public RtRectangle BoundingBox { get; } = new();

    public float Resolution { get; set; } = 1;

    public int Max { get; set; } = 1;

    public int PixelCount => PointList.Length;

    public int Height => BoundingBox.Height;

    public int Width => BoundingBox.Width;

    public int Circumference { get; private set; }

    public float Regularity { get; private set; }

    public float Roundness { get; private set; }

    public float Orientation { get; private set; }

    public float D1 { get; private set; }

    public float D2 { get; private set; }

    public AxisPercentageSegmentation.AxisPercentages AxisPercentages { get; set; }

    public Sample? Sample { get; set; }

    public virtual Dictionary<string, string> Attributes { get; } = new();

    public void Add(int x, int y) => PointList.Add(x, y, 0);

    public void Add(int x, int y, int z) => PointList.Add(x, y, z);

    /// <summary>
    /// Computes the bounding box, centre of mass, extents, orientation and roundness; the border
    /// path is traced when the modes ask for it, unless keepPath says it was collected already.
    /// </summary>
    public void AnalyseObject(ObjectModes objectModes, bool keepPath = false)
    {
        var n = PointList.Length;
        // With no pixels only the box is zeroed; every other measure keeps its earlier value.
        if (n == 0)
        {
            BoundingBox.Set(0, 0, 0, 0);
            return;
        }

        int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
        double sx = 0, sy = 0;
        for (var i = 0; i < n; i++)
        {
            var p = PointList[i];
            minX = Math.Min(minX, p.X);
            maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y);
            maxY = Math.Max(maxY, p.Y);
            sx += p.X;
            sy += p.Y;
        }
        // Width and height count pixels inclusively: X from 3 to 5 gives width 3.
        BoundingBox.Set(minX, minY, maxX - minX + 1, maxY - minY + 1);
        var cx = sx / n;
        var cy = sy / n;
        CenterPoint.Set((float)cx, (float)cy);

        // Second moments give the orientation and the two axis lengths.
        double mxx = 0, myy = 0, mxy = 0;
        for (var i = 0; i < n; i++)
        {
            var p = PointList[i];
            mxx += (p.X - cx) * (p.X - cx);
            myy += (p.Y - cy) * (p.Y - cy);
            mxy += (p.X - cx) * (p.Y - cy);
        }
        mxx /= n;
        myy /= n;
        mxy /= n;
        // The value common is the gap between the covariance matrix's two eigenvalues, so D1 and
        // D2 are four standard deviations along each axis; Math.Max stops rounding from taking a
        // root of a negative. Pixels (0,0) and (1,0) give mxx 0.25, myy 0 and mxy 0, hence D1 2,
        // D2 0 and Orientation 0.
        var common = Math.Sqrt((mxx - myy) * (mxx - myy) + 4 * mxy * mxy);
        Orientation = (float)(0.5 * Math.Atan2(2 * mxy, mxx - myy));
        D1 = (float)(4 * Math.Sqrt(Math.Max(0, (mxx + myy + common) / 2)));
        D2 = (float)(4 * Math.Sqrt(Math.Max(0, (mxx + myy - common) / 2)));
        // A lone pixel has zero moments, which would give zero extents.
        if (n == 1)
        {
            D1 = D2 = 1;
        }

        // The mask needs the bounding box set above and is shared by the border count and the
        // trace.
        var mask = Mask();
        Circumference = CountBorderPixels(mask);
        // This is 4πn/C² capped at 1: a 10×10 square has 100 pixels and 36 border pixels, giving
        // about 0.97.
        Roundness = Circumference == 0 ? 1 : (float)Math.Min(1, 4 * Math.PI * n / ((double)Circumference * Circumference));
        // This is the share of the bounding box that is filled, so 9 pixels in a 3×5 box give 0.6.
        Regularity = (float)n / BoundingBox.Area;

        if (objectModes != null && objectModes.IsBorder && !keepPath)
        {
            TraceBorder(mask);
        }
    }

    /// <summary>
    /// Cells are relative to the box's corner, so BoundingBox must already cover every point.
    /// </summary>
    private bool[,] Mask()
    {
        var mask = new bool[BoundingBox.Width, BoundingBox.Height];
        for (var i = 0; i < PointList.Length; i++)
        {
            var p = PointList[i];
            mask[p.X - BoundingBox.X, p.Y - BoundingBox.Y] = true;
        }
        return mask;
    }

    /// <summary>
    /// Cells outside the mask count as empty, which makes every pixel on the box's edge a border
    /// pixel.
    /// </summary>
    private static bool At(bool[,] mask, int x, int y) =>
        x >= 0 && y >= 0 && x < mask.GetLength(0) && y < mask.GetLength(1) && mask[x, y];

    /// <summary>
    /// A pixel counts once when any of its four side neighbours is empty; diagonal gaps do not
    /// count.
    /// </summary>
    private static int CountBorderPixels(bool[,] mask)
    {
        var count = 0;
        for (var x = 0; x < mask.GetLength(0); x++)
            for (var y = 0; y < mask.GetLength(1); y++)
                if (mask[x, y] && (!At(mask, x - 1, y) || !At(mask, x + 1, y) || !At(mask, x, y - 1) || !At(mask, x, y + 1)))
                    count++;
        return count;
    }

    /// <summary>
    /// Moore-neighbour tracing of the outer border, starting at the top-left pixel.
    /// </summary>
    private void TraceBorder(bool[,] mask)
    {
        var path = Path.Reset();
        int w = mask.GetLength(0), h = mask.GetLength(1);
        int sx = -1, sy = -1;
        // The outer condition stops once sx is set, so the start is the leftmost pixel of the top
        // row; the inner break alone would not end the scan.
        for (var y = 0; y < h && sx < 0; y++)
            for (var x = 0; x < w; x++)
                if (mask[x, y])
                {
                    sx = x;
                    sy = y;
                    break;
                }

        // These are the eight directions clockwise with y pointing down: east, south-east, south,
        // and so on round to north-east.
        int[] dx = [1, 1, 0, -1, -1, -1, 0, 1];
        int[] dy = [0, 1, 1, 1, 0, -1, -1, -1];
        int cx = sx, cy = sy, dir = 7;
        // This caps the steps, so a trace that never returns to its start still ends.
        var limit = 4 * w * h + 4;
        do
        {
            // Points are stored in image coordinates by adding the box's corner back.
            path.Add(cx + BoundingBox.X, cy + BoundingBox.Y);
            var found = false;
            for (var k = 0; k < 8; k++)
            {
                // The search begins two directions counter-clockwise from the last move and turns
                // clockwise. With dir 7 at the start it checks north-west, north and north-east,
                // which lie above the top row, before east.
                var d = (dir + 6 + k) % 8;
                int nx = cx + dx[d], ny = cy + dy[d];
                if (At(mask, nx, ny))
                {
                    cx = nx;
                    cy = ny;
                    dir = d;
                    found = true;
                    break;
                }
            }
            // This is reached for a lone pixel, whose path then holds only that point.
            if (!found)
                break;
        } while ((cx != sx || cy != sy) && --limit > 0);
    }

    /// <summary>
    /// Takes over the pixels of another object; its cells in the id matrix get this object's label.
    /// </summary>
    public void MergeObjects(int[][] idMatrix, RtIdentifiedObject other)
    {
        // The other object keeps its pixels, and this object's box and measures stay stale until
        // AnalyseObject runs again.
        for (var i = 0; i < other.PointList.Length; i++)
        {
            var p = other.PointList[i];
            PointList.Add(p.X, p.Y, p.Z);
        }
        if (idMatrix == null)
            return;
        foreach (var row in idMatrix)
        {
            for (var x = 0; x < row.Length; x++)
                if (row[x] == other.Label)
                    row[x] = Label;
        }
    }

    /// <summary>
    /// Moves the object up by value lines.
    /// </summary>
    public void DecreaseY(int value)
    {
        // Shape measures stay valid, since only the position moves.
        PointList.DecreaseY(value);
        Path.DecreaseY(value);
        BoundingBox.Y -= value;
        CenterPoint.Set(CenterPoint.X, CenterPoint.Y - value);
    }

    public void ForEveryPixel(Action<int, int> pixelCallback)
    {
        for (var i = 0; i < PointList.Length; i++)
        {
            var p = PointList[i];
            pixelCallback(p.X, p.Y);
        }
    }

    public void ForEveryPixelParallel(Action<int, int> pixelCallback)
    {
        new RtThreader((_, start, end) =>
        {
            for (var i = start; i < end; i++)
            {
                var p = PointList[i];
                pixelCallback(p.X, p.Y);
            }
        }, -1).Execute(PointList.Length);
    }

    public void ForEveryPixelWithZ(Action<int, int, int> pixelCallback)
    {
        for (var i = 0; i < PointList.Length; i++)
        {
            var p = PointList[i];
            pixelCallback(p.X, p.Y, p.Z);
        }
    }

    public bool Contains(int x, int y)
    {
        for (var i = 0; i < PointList.Length; i++)
        {
            var p = PointList[i];
            if (p.X == x && p.Y == y)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Empties the object so it can be used again.
    /// </summary>
    public virtual void CleanUp()
    {
        // Label and measures such as D1 or Circumference are kept; AnalyseObject overwrites them
        // unless the object is empty.
        PointList.Reset();
        Path.Reset();
        BoundingBox.Set(0, 0, 0, 0);
        Sample = null;
        Attributes.Clear();
        Confidence = 1;
    }
}
