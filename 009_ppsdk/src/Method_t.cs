/*
 * Wraps a native Method_t pointer and deletes it, when this wrapper owns it, on Dispose or in the
 * finalizer.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// The processing methods applied to an image (ProcessedImageInfo_t.applied_methods).
/// </summary>
public class Method_t : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Method_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Method_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// The finalizer frees the native object only if Dispose was never called.
  /// </summary>
  ~Method_t() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    global::System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_Method_t(swigCPtr);
        }
        // The zero handle marks the wrapper as released, so further Dispose calls skip all work.
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

}

}
