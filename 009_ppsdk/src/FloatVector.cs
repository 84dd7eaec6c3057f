/*
 * Wraps a pointer to a native vector of floats, and an owning wrapper deletes it once, from
 * Dispose or else the finalizer.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Handle to a native std::vector of floats, as returned by ConstBufferFloat.getList.
/// </summary>
public class FloatVector : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal FloatVector(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(FloatVector obj) {
    // A null wrapper gives a zero handle, which native calls see as a null pointer.
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~FloatVector() {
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
          // Ownership is cleared before the delete, so a second pass cannot free the vector again.
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_FloatVector(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

}

}
