/*
 * Handle to a native buffer of 16-bit values. ImageLine.buffer hands one out without ownership, so
 * disposing that wrapper leaves the pixels alone. The copy methods write into a ushort or byte
 * array that the caller allocated. size reads or writes the native field on every access.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Read-only native buffer of 16-bit pixels; freed on Dispose only when owned.
/// </summary>
public class ConstBufferUnsignedShort : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ConstBufferUnsignedShort(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ConstBufferUnsignedShort obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ConstBufferUnsignedShort() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// A wrapper obtained from ImageLine has ownership false. Dispose then only zeroes the handle,
  /// and any later call sends a null pointer.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_ConstBufferUnsignedShort(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public uint size {
    set {
      ZalneTiaCSharpWrapperPINVOKE.ConstBufferUnsignedShort_size_set(swigCPtr, value);
    } 
    get {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferUnsignedShort_size_get(swigCPtr);
      return ret;
    } 
  }

  /// <summary>
  /// The ushort array is the caller's destination and is marshalled for the call. Its ulong result
  /// is passed through as it is.
  /// </summary>
  public ulong copyToDestination(ushort[] a_outputBuffer) {
    ulong ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferUnsignedShort_copyToDestination(swigCPtr, a_outputBuffer);
    return ret;
  }

  public ulong copyToBytes(byte[] a_outputBytes) {
    ulong ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferUnsignedShort_copyToBytes(swigCPtr, a_outputBytes);
    return ret;
  }
}

}
