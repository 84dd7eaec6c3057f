using System.Runtime.InteropServices;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Shape;

public class Path2D : Shape
{
    private readonly SKPath _path;

    public Path2D(List<List<(int, int)>> paths)
    {
        SKPathBuilder skPath = new SKPathBuilder();

        foreach (List<(int, int)> path in CollectionsMarshal.AsSpan(paths))
        {
            Span<(int, int)> points = CollectionsMarshal.AsSpan(path);
            if (points.Length == 0) continue;

            skPath.MoveTo(points[0].Item1, points[0].Item2);
            for (int i = 1; i < points.Length; i++)
            {
                skPath.LineTo(points[i].Item1, points[i].Item2);
            }

            // Either coordinate differing means the endpoint is not the start, so the outline is
            // still open.
            if (points[0].Item1 != points[points.Length - 1].Item1 || points[0].Item2 != points[points.Length - 1].Item2)
            {
                // This line goes from the last point back to the start, closing the outline.
                skPath.LineTo(points[0].Item1, points[0].Item2);
            }
        }

        // Bounds come from the built path, because the parameterless base constructor does not set
        // them.
        _path = skPath.Snapshot();
        Bounds = _path.Bounds;
    }

    public override void Draw(SKPaint paint, SKCanvas canvas)
    {
        canvas.DrawPath(_path, paint);
    }
}
