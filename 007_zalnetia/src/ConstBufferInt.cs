/*
 * Holds a handle to a native buffer of ints. The size property and the copy methods pass the
 * handle to native code and keep no managed state apart from the pointer and the own flag. Only an
 * owning wrapper deletes the buffer when it is disposed or finalized.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Read-only native buffer of ints; freed on Dispose only when owned.
/// </summary>
public class ConstBufferInt : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ConstBufferInt(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ConstBufferInt obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ConstBufferInt() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Clearing swigCMemOwn before the delete makes any later call skip it. Resetting the handle
  /// leaves the wrapper holding a null pointer.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_ConstBufferInt(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public uint size {
    set {
      ZalneTiaCSharpWrapperPINVOKE.ConstBufferInt_size_set(swigCPtr, value);
    } 
    get {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferInt_size_get(swigCPtr);
      return ret;
    } 
  }

  /// <summary>
  /// The caller supplies the int array and sizes it. The native result is returned as it is, with
  /// no check here.
  /// </summary>
  public ulong copyToDestination(int[] a_outputBuffer) {
    ulong ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferInt_copyToDestination(swigCPtr, a_outputBuffer);
    return ret;
  }

  public ulong copyToBytes(byte[] a_outputBytes) {
    ulong ret = ZalneTiaCSharpWrapperPINVOKE.ConstBufferInt_copyToBytes(swigCPtr, a_outputBytes);
    return ret;
  }
}

}
