/*
 * Handle to a native byte buffer. copyToDestination and copyToBytes both take a byte array here,
 * because the element type is already a byte. The size property reads and writes the native field
 * directly. The native buffer is deleted only if this wrapper owns it.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Read-only native buffer of bytes; freed on Dispose only when owned.
/// </summary>
public class ConstBufferUnsignedChar : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ConstBufferUnsignedChar(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ConstBufferUnsignedChar obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ConstBufferUnsignedChar() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// With ownership false, Dispose only drops the pointer and leaves the native bytes to their
  /// owner. With ownership true, it deletes them once, under the lock.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_ConstBufferUnsignedChar(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public uint size {
    // The setter changes only the native field, and the getter crosses into native code on every
    // read.
    set {
      ZalneTiaCSharpWrapperPINVOKE.ConstBufferUnsignedChar_size_set(swigCPtr, value);
    } 
    get {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferUnsignedChar_size_get(swigCPtr);
      return ret;
    } 
  }

  /// <summary>
  /// The byte array is marshalled to native code, which fills it. The ulong from the native call is
  /// returned unchanged.
  /// </summary>
  public ulong copyToDestination(byte[] a_outputBuffer) {
    ulong ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferUnsignedChar_copyToDestination(swigCPtr, a_outputBuffer);
    return ret;
  }

  public ulong copyToBytes(byte[] a_outputBytes) {
    ulong ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferUnsignedChar_copyToBytes(swigCPtr, a_outputBytes);
    return ret;
  }
}

}
