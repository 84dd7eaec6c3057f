/*
 * Wraps a pointer to a native vector of bytes, and when it is owned it is deleted once, from
 * Dispose or else the finalizer.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Handle to a native std::vector of bytes, as returned by ConstBufferUnsignedChar.getList.
/// </summary>
public class UnsignedCharVector : IDisposable {
  private HandleRef swigCPtr;
  /// <summary>
  /// Set from the constructor, and a borrowed vector (false) is never deleted here, only forgotten.
  /// </summary>
  protected bool swigCMemOwn;

  internal UnsignedCharVector(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(UnsignedCharVector obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~UnsignedCharVector() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    global::System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // Locking the instance serializes Dispose and the finalizer, so the vector cannot be deleted
    // twice.
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_UnsignedCharVector(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

}

}
