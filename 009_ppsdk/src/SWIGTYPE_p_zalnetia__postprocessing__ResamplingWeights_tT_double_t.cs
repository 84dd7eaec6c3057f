/*
 * Holds a native weights pointer as an opaque handle that PostProcessingCSharpWrapperPINVOKE calls
 * can accept. No data is readable here, and the pointer is never freed.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_zalnetia__postprocessing__ResamplingWeights_tT_double_t {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_zalnetia__postprocessing__ResamplingWeights_tT_double_t(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Subclasses get an instance holding a zero pointer.
  /// </summary>
  protected SWIGTYPE_p_zalnetia__postprocessing__ResamplingWeights_tT_double_t() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_zalnetia__postprocessing__ResamplingWeights_tT_double_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

}
