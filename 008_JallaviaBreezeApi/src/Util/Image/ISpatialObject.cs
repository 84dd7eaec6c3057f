using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Extensions;

namespace Jallavia.Breeze.Api.Util.Image;

/// <summary>
/// Shape in image coordinates with a bounding box, a path, and per-pixel iteration.
/// </summary>
public interface ISpatialObject
{
    public RtPathList Path { get; }
    public RtPixelFloat CenterPoint { get; }
    public RtRectangle BoundingBox { get; }

    public float Resolution { get; set; }
    public int Max { get; set; }
    public int PixelCount { get; }
    public int Height { get; }
    public int Width { get; }
    public int Circumference { get; }
    public float Regularity { get; }
    public float Roundness { get; }
    public float Orientation { get; }
    public float D1 { get; }
    public float D2 { get; }

    public AxisPercentageSegmentation.AxisPercentages AxisPercentages { get; set; }

    public void ForEveryPixel(Action<int, int> pixelCallback);
    public void ForEveryPixelParallel(Action<int, int> pixelCallback);
    public void ForEveryPixelWithZ(Action<int, int, int> pixelCallback);
    public bool Contains(int x, int y);

    /// <summary>
    ///     Returns a boolean map where each value indicates if the corresponding pixel is within the polygon shape.
    ///     The boolean map is based on the bounding box of the polygon shape (width and height).
    /// </summary>
    /// <returns></returns>
    public bool[,] PixelPresence()
    {
        // The map is indexed relative to the box, so pixel (bb.X + 2, bb.Y + 3) lands at [2, 3].
        var bb = BoundingBox;
        var pixelPresence = new bool[bb.Width, bb.Height];

        // Every pixel passed by ForEveryPixel must lie in [X, X + Width) and [Y, Y + Height), or
        // the write throws IndexOutOfRangeException.
        ForEveryPixel((x, y) =>
        {
            pixelPresence[x - bb.X, y - bb.Y] = true;
        });

        return pixelPresence;
    }

    public Sample? Sample { get; set; }
    public Dictionary<string, string> Attributes { get; }

    public void CleanUp();
}
