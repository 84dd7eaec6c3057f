/*
 * Gives a native buffer pointer a distinct C# type so it can only go to matching native calls. It
 * exposes no contents and never frees the pointer.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_zalnetia__postprocessing__Buffer_tT_double_t {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_zalnetia__postprocessing__Buffer_tT_double_t(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Lets subclasses start with a zero pointer.
  /// </summary>
  protected SWIGTYPE_p_zalnetia__postprocessing__Buffer_tT_double_t() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_zalnetia__postprocessing__Buffer_tT_double_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

}
