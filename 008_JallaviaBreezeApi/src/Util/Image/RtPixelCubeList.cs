/*
 * Keeps a reusable pool of RtPixelCube objects: Length counts the used prefix of Pixels, Reset
 * only sets it back to 0, and later adds overwrite spare objects in place before allocating new
 * ones. References obtained from Add or the indexer are therefore rewritten after Reset. The
 * indexer does not check Length, so reading past it returns stale entries. Added values are always
 * copied, never the caller's objects.
 */
namespace Jallavia.Breeze.Api.Util.Image;

public class RtPixelCubeList
{
    private const int InitialSize = 4;
    public readonly List<RtPixelCube> Pixels;
    /// <summary>
    /// Public and writable; entries from Length onward are spare objects waiting to be reused.
    /// </summary>
    public int Length;

    public RtPixelCubeList(int initialSize = InitialSize)
    {
        Pixels = new List<RtPixelCube>(initialSize);

        for (var i = 0; i < initialSize; i++) Pixels.Add(new RtPixelCube());

        Reset();
    }

    public RtPixelCube this[int i]
    {
        get => Pixels[i];
    }

    public void Reset()
    {
        Length = 0;
    }

    public RtPixelCube Add(int x, int y, int z)
    {
        RtPixelCube? point;
        // With no spare object left a new one is appended; otherwise the next spare is overwritten
        // and returned.
        if (Length >= Pixels.Count)
        {
            Pixels.Add(point = new RtPixelCube(x, y, z));
        }
        else
        {
            point = Pixels[Length];
            point.X = x;
            point.Y = y;
            point.Z = z;
        }

        Length++;
        return point;
    }

    public void Add(RtPixelCube p)
    {
        Add(p.X, p.Y, p.Z);
    }

    public void AddRange(RtPixelCubeList pointList)
    {
        var points = pointList.Pixels;
        // When there are no spares every source cube is appended as a new copy; otherwise spares
        // are filled first and new copies appended once they run out.
        if (Length >= Pixels.Count)
        {
            for (var i = 0; i < pointList.Length; i++)
            {
                var p = points[i];
                Pixels.Add(new RtPixelCube(p.X, p.Y, p.Z));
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
                    Pixels.Add(new RtPixelCube(p.X, p.Y, p.Z));
                }
                else
                {
                    var q = Pixels[Length];
                    q.X = p.X;
                    q.Y = p.Y;
                    q.Z = p.Z;
                }

                Length++;
            }
        }
    }

    /// <summary>
    /// Plain pixels carry no Z, so each copied entry gets Z = 1.
    /// </summary>
    public void AddRange(RtPixelList pointList)
    {
        var points = pointList.Pixels;
        if (Length >= Pixels.Count)
        {
            for (var i = 0; i < pointList.Length; i++)
            {
                var p = points[i];
                Pixels.Add(new RtPixelCube(p.X, p.Y, 1));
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
                    Pixels.Add(new RtPixelCube(p.X, p.Y, 1));
                }
                else
                {
                    var q = Pixels[Length];
                    q.X = p.X;
                    q.Y = p.Y;
                    q.Z = 1;
                }

                Length++;
            }
        }
    }

    public void DecreaseY(int value)
    {
        var points = Pixels;
        // Only the used prefix below Length is shifted; spares keep their old values.
        for (var i = 0; i < Length; i++) points[i].Y -= value;
    }

    public void Translate(int x, int y)
    {
        var points = Pixels;
        for (var i = 0; i < Length; i++)
        {
            var p = points[i];
            p.X += x;
            p.Y += y;
        }
    }

    public void CleanUp()
    {
        // Drops all allocated cubes, spares included.
        Pixels.Clear();
    }
}
