/*
 * Holds a pointer to a native vector of doubles and, when it owns it, frees it once through
 * Dispose or the finalizer.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Handle to a native std::vector of doubles, as returned by ConstBufferDouble.getList.
/// </summary>
public class DoubleVector : IDisposable {
  private HandleRef swigCPtr;
  /// <summary>
  /// When false, the native vector belongs elsewhere and disposing only drops the pointer.
  /// </summary>
  protected bool swigCMemOwn;

  internal DoubleVector(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(DoubleVector obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~DoubleVector() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    global::System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // The lock keeps Dispose and the finalizer from both deleting the vector, and the zeroed
    // handle makes later calls do nothing.
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_DoubleVector(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

}

}
