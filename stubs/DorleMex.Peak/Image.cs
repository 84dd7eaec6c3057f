// Stand-in for the DorleMex Peak image processing library (IPL): an image over a buffer's image view.
using DorleMex.Peak.API.Core;

namespace DorleMex.Peak.API.IPL;

public class Image(ImageView imageView)
{
    public ImageView View { get; } = imageView;
}
