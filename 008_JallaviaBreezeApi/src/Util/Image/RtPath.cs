namespace Jallavia.Breeze.Api.Util.Image;

/// <summary>
/// One closed outline of an object, as its corner or border pixels in order.
/// </summary>
public class RtPath : RtPixelList
{
    public RtPath(int initialSize = InitialSize) : base(initialSize)
    {
    }
}
