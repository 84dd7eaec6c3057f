/*
 * Draws the oval that fits inside the shape's bounding rectangle, using the given paint.
 */
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Shape;

public class Ellipse2D(int x, int y, int width, int height) : Shape(x, y, width, height)
{
    public override void Draw(SKPaint paint, SKCanvas canvas)
    {
        canvas.DrawOval(Bounds, paint);
    }
}
