namespace Jallavia.Breeze.Api.Util.Image;

/// <summary>
/// Mutable pixel position; RtPixelList reuses instances by setting X and Y.
/// </summary>
public class RtPixel
{
    public int X;
    public int Y;

    public RtPixel()
    {
    }

    public RtPixel(int x, int y)
    {
        X = x;
        Y = y;
    }

    public override string ToString() => $"({X}, {Y})";
}
