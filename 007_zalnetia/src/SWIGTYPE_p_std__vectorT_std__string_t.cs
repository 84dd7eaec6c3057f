namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Opaque handle to a native list of strings. It has no Dispose.
/// </summary>
public class SWIGTYPE_p_std__vectorT_std__string_t {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_std__vectorT_std__string_t(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_std__vectorT_std__string_t() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_std__vectorT_std__string_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

}
