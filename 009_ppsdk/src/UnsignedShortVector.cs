/*
 * Wraps a pointer to a native vector of 16-bit values and deletes it at most once, on Dispose or
 * finalization, if owned.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Handle to a native std::vector of 16-bit values, as returned by
/// ConstBufferUnsignedShort.getList.
/// </summary>
public class UnsignedShortVector : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal UnsignedShortVector(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(UnsignedShortVector obj) {
    // A null wrapper is passed to native code as a zero pointer.
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~UnsignedShortVector() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    global::System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // If the handle is already zero, as after an earlier Dispose, nothing is done; otherwise the
    // handle is cleared whether or not the vector was owned.
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_UnsignedShortVector(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

}

}
