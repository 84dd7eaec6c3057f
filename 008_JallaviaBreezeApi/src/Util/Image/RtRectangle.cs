/*
 * Integer axis-aligned rectangle with origin (X, Y) and size Width × Height, plus containment,
 * clamping, overlap and ordering helpers. IsInside, the clamps and Overlap treat the far edges
 * XMax and YMax as inside, while OverlappingArea uses half-open bounds, so rectangles that only
 * touch overlap but have area 0.
 */
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Image;

public class RtRectangle : IComparable<RtRectangle>
{
    public int X;
    public int Y;
    public int Width;
    public int Height;

    public RtRectangle()
    {
    }

    /// <summary>
    ///     Represents an axis-aligned rectangle.
    /// </summary>
    public RtRectangle(int x, int y, int width, int height)
    {
        Set(x, y, width, height);
    }

    public int XMax => X + Width;
    public int YMax => Y + Height;

    public int Area => Width * Height;

    /// <summary>
    /// Convert to Skia SKRect
    /// </summary>
    public SKRect SkRect => SKRect.Create(X, Y, Width, Height);

    public void Set(int x, int y, int width, int height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public int ClampedX(int x)
    {
        return Math.Max(X, Math.Min(x, X + Width));
    }

    public int ClampedY(int y)
    {
        return Math.Max(Y, Math.Min(y, Y + Height));
    }

    public bool IsInside(int x, int y)
    {
        return x >= X && x <= X + Width && y >= Y && y <= Y + Height;
    }

    public int CompareTo(RtRectangle other)
    {
        if (other == null) return 1; // Any non-null instance is considered larger
        var compareY = Y.CompareTo(other.Y);
        // Orders by Y first and X second, so a sorted list runs row by row.
        return compareY == 0 ? X.CompareTo(other.X) : compareY;
    }

    public int OverlappingArea(RtRectangle other)
    {
        var w = Math.Max(0, Math.Min(X + Width, other.X + other.Width) - Math.Max(X, other.X));
        var h = Math.Max(0, Math.Min(Y + Height, other.Y + other.Height) - Math.Max(Y, other.Y));
        return w * h;
    }

    public double OverlapPercentage(RtRectangle other)
    {
        var overlappingArea = OverlappingArea(other);
        var overlappingAreaRectangle1 = Area;

        // The ratio is relative to this rectangle's area only, so it is not symmetric: with this
        // at (0,0,10,10) and other at (5,5,5,5) the overlap is 25, giving 0.25 here and 1.0 the
        // other way round; an empty or negative area gives 0.
        return overlappingAreaRectangle1 <= 0 ? 0 : (double)overlappingArea / overlappingAreaRectangle1;
    }

    /// <summary>
    /// Should be faster than OverlappingArea
    /// </summary>
    public bool Overlap(RtRectangle other)
    {
        return X <= other.XMax && XMax >= other.X && Y <= other.YMax && YMax >= other.Y;
    }

    public override string ToString()
    {
        return $"X:{X}, Y:{Y}, W:{Width}, H:{Height}";
    }
}
