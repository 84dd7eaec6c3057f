/*
 * Mutable float 2D point; Set updates both coordinates in place so one instance can be reused.
 */
namespace Jallavia.Breeze.Api.Util.Image;

public class RtPixelFloat
{
    public float X;
    public float Y;

    public RtPixelFloat(float x, float y)
    {
        X = x;
        Y = y;
    }

    public void Set(float x, float y)
    {
        X = x;
        Y = y;
    }
}
