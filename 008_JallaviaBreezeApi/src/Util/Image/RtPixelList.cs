/*
 * Same reuse scheme as RtPixelCubeList for 2D RtPixel objects: Length marks the used prefix, Reset
 * keeps the objects, and Add overwrites spares before appending, but here Length can only be
 * changed from inside the class.
 */
namespace Jallavia.Breeze.Api.Util.Image;

public class RtPixelList
{
    public const int InitialSize = 4;
    public readonly List<RtPixel> Pixels;

    public RtPixelList(int initialSize = InitialSize)
    {
        Pixels = new List<RtPixel>(initialSize);

        for (var i = 0; i < initialSize; i++) Pixels.Add(new RtPixel());

        Reset();
    }

    public RtPixel this[int i]
    {
        get => Pixels[i];
    }

    public int Length { get; private set; }

    public void Reset()
    {
        Length = 0;
    }

    public void Add(int x, int y)
    {
        if (Length >= Pixels.Count)
        {
            Pixels.Add(new RtPixel(x, y));
        }
        else
        {
            Pixels[Length].X = x;
            Pixels[Length].Y = y;
        }

        Length++;
    }

    /// <summary>
    /// Copies values from the source's first Length entries, filling spares first and appending new
    /// pixels once they run out.
    /// </summary>
    public void AddRange(RtPixelList pointList)
    {
        var points = pointList.Pixels;
        if (Length >= Pixels.Count)
        {
            for (var i = 0; i < pointList.Length; i++)
            {
                var p = points[i];
                Pixels.Add(new RtPixel(p.X, p.Y));
            }

            Length += pointList.Length;
        }
        else
        {
            for (var i = 0; i < pointList.Length; i++)
            {
                var p = points[i];
                if (Length >= Pixels.Count)
                {
                    Pixels.Add(new RtPixel(p.X, p.Y));
                }
                else
                {
                    var q = Pixels[Length];
                    q.X = p.X;
                    q.Y = p.Y;
                }

                Length++;
            }
        }
    }

    public RtPixelList Copy()
    {
        // The copy starts with four spares and grows as needed; it holds new objects, so changing
        // it leaves this list untouched.
        var newPointList = new RtPixelList();
        for (var i = 0; i < Length; i++) newPointList.Add(Pixels[i].X, Pixels[i].Y);

        return newPointList;
    }

    public void DecreaseY(int value)
    {
        var points = Pixels;
        for (var i = 0; i < Length; i++) points[i].Y -= value;
    }

    public void CleanUp()
    {
        // Drops all allocated pixels, spares included.
        Pixels.Clear();
    }
}
