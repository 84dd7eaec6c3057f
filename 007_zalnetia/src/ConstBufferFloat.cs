/*
 * Holds a handle to a native buffer of floats. Each member goes straight to native code, and this
 * wrapper keeps no copy of the data or the size. Dispose deletes the native buffer only if this
 * wrapper was created as its owner. After that the handle is zero, and later calls pass a null
 * pointer.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Read-only native buffer of floats; freed on Dispose only when owned.
/// </summary>
public class ConstBufferFloat : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ConstBufferFloat(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ConstBufferFloat obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ConstBufferFloat() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Zeroing the handle inside the lock makes a second Dispose, or a finalizer that runs later,
  /// skip the delete.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_ConstBufferFloat(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public uint size {
    // The setter writes the native size field in place. Each get reads it again across the
    // boundary.
    set {
      ZalneTiaCSharpWrapperPINVOKE.ConstBufferFloat_size_set(swigCPtr, value);
    } 
    get {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferFloat_size_get(swigCPtr);
      return ret;
    } 
  }

  /// <summary>
  /// The caller allocates the float array. The P/Invoke layer marshals it, and the ulong comes back
  /// unchanged.
  /// </summary>
  public ulong copyToDestination(float[] a_outputBuffer) {
    ulong ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferFloat_copyToDestination(swigCPtr, a_outputBuffer);
    return ret;
  }

  public ulong copyToBytes(byte[] a_outputBytes) {
    ulong ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferFloat_copyToBytes(swigCPtr, a_outputBytes);
    return ret;
  }
}

}
