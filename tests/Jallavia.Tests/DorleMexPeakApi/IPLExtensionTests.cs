using DorleMex.Peak.API;
using DorleMex.Peak.API.Core;
using DorleMex.Peak.API.Exceptions;
using Xunit;
using Buffer = DorleMex.Peak.API.Core.Buffer;

namespace Jallavia.Tests.DorleMexPeakApi;

public class IPLExtensionTests
{
    [Fact]
    public void ToIPLImage_RejectsMissingBuffersWithTheApiException()
    {
        // The casts pick each overload, and a null must raise the API's own exception type.
        Assert.Throws<ApiInvalidArgumentException>(() => ((Buffer)null).ToIPLImage());
        Assert.Throws<ApiInvalidArgumentException>(() => ((BufferPart)null).ToIPLImage());
#pragma warning disable CS0618 // the deprecated names must fail the same way
        Assert.Throws<ApiInvalidArgumentException>(() => IPLExtension.BufferToImage(null));
        Assert.Throws<ApiInvalidArgumentException>(() => IPLExtension.BufferPartToImage(null));
#pragma warning restore CS0618
    }
}
