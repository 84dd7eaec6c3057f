namespace Jallavia.Breeze.Api.Util.Image;

/// <summary>
/// Mutable pixel position with a third value Z (e.g. a band or a count); reused by RtPixelCubeList.
/// </summary>
public class RtPixelCube
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }

    public RtPixelCube()
    {
    }

    public RtPixelCube(int x, int y, int z = 0)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public override string ToString() => $"({X}, {Y}, {Z})";
}
