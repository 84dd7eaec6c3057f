/*
 * Exposes the native maxnumberframe value, read once during static initialization.
 */
namespace ppsdk {
  public class PostProcessingCSharpWrapper {
    public static readonly int maxnumberframe = PostProcessingCSharpWrapperPINVOKE.maxnumberframe_get();

    public PostProcessingCSharpWrapper() {
    }
  }

}
