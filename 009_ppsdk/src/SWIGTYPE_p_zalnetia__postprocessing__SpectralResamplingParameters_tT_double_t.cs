/*
 * Keeps a native parameters pointer behind its own C# type for native calls that expect it. No
 * fields are readable through it, and it never frees the pointer.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_zalnetia__postprocessing__SpectralResamplingParameters_tT_double_t {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_zalnetia__postprocessing__SpectralResamplingParameters_tT_double_t(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_zalnetia__postprocessing__SpectralResamplingParameters_tT_double_t() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  /// <summary>
  /// Returns a zero handle for null so native calls get a zero pointer instead of an exception.
  /// </summary>
  internal static HandleRef getCPtr(SWIGTYPE_p_zalnetia__postprocessing__SpectralResamplingParameters_tT_double_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

}
