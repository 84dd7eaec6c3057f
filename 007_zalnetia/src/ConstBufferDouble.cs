/*
 * Exposes a native buffer of doubles through a handle that may or may not own it. The copy methods
 * fill an array the caller allocated and return the native ulong result as it is. getList instead
 * builds a separate DoubleVector that it owns, so each call yields a new object for the caller to
 * dispose.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Read-only native buffer of doubles; freed on Dispose only when owned.
/// </summary>
public class ConstBufferDouble : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ConstBufferDouble(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ConstBufferDouble obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ConstBufferDouble() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Even a finalizer call deletes the native buffer when it is owned. Only the handle's value and
  /// the own flag decide whether it is deleted.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_ConstBufferDouble(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public uint size {
    set {
      ZalneTiaCSharpWrapperPINVOKE.ConstBufferDouble_size_set(swigCPtr, value);
    } 
    get {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferDouble_size_get(swigCPtr);
      return ret;
    } 
  }

  public DoubleVector getList() {
    // The new vector is marked as owned, so its own Dispose or finalizer deletes it. This buffer's
    // handle and ownership stay as they were.
    DoubleVector ret = new DoubleVector(ZalneTiaCSharpWrapperPINVOKE.ConstBufferDouble_getList(swigCPtr), true);
    return ret;
  }

  public ulong copyToDestination(double[] a_outputBuffer) {
    ulong ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferDouble_copyToDestination(swigCPtr, a_outputBuffer);
    return ret;
  }

  public ulong copyToBytes(byte[] a_outputBytes) {
    ulong ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferDouble_copyToBytes(swigCPtr, a_outputBytes);
    return ret;
  }
}

}
