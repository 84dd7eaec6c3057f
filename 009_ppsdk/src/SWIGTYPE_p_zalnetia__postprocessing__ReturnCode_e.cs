/*
 * Wraps a native pointer as an opaque typed handle for passing to native calls. It reads nothing
 * itself and never frees the pointer.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_zalnetia__postprocessing__ReturnCode_e {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_zalnetia__postprocessing__ReturnCode_e(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Gives subclasses a zero-pointer instance.
  /// </summary>
  protected SWIGTYPE_p_zalnetia__postprocessing__ReturnCode_e() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_zalnetia__postprocessing__ReturnCode_e obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

}
