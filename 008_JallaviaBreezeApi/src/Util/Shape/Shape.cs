/*
 * Base for drawable shapes holding a bounding rectangle; the corner constructor sets it, while
 * other subclasses assign Bounds themselves.
 */
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Shape;

public abstract class Shape
{
    public SKRect Bounds { get; protected set; }

    protected Shape()
    {
    }

    protected Shape(int x, int y, int width, int height)
    {
        Bounds = new SKRect(x, y, x + width, y + height);
    }

    public abstract void Draw(SKPaint paint, SKCanvas canvas);
}
