/*
 * Draws the shape's bounding rectangle on the canvas, using the given paint.
 */
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Shape;

public class Rectangle2D(int x, int y, int width, int height) : Shape(x, y, width, height)
{
    public override void Draw(SKPaint paint, SKCanvas canvas)
    {
        canvas.DrawRect(Bounds, paint);
    }
}
