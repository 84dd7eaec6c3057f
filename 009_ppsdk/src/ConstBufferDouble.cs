/*
 * Gives managed code access to a native buffer of doubles. The buffer's size field lives in native
 * memory and is read or written on each access. The contents can be fetched as a DoubleVector,
 * copied into a caller's double or byte array, or exposed as a raw address. Lifetime follows the
 * same owned-or-borrowed handle rule as the other wrappers, so Dispose frees an owned buffer
 * exactly once.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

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
    global::System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      // A zero handle means the object is already disposed, so cleanup is skipped.
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_ConstBufferDouble(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public uint size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ConstBufferDouble_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ConstBufferDouble_size_get(swigCPtr);
    } 
  }

  public DoubleVector getList() {
    // The vector is wrapped with ownership true, so it frees its own native storage when it is
    // disposed, separately from this buffer.
    DoubleVector ret = new DoubleVector(PostProcessingCSharpWrapperPINVOKE.ConstBufferDouble_getList(swigCPtr), true);
    return ret;
  }

  public ulong copyToDestination(double[] a_outputBuffer) {
    // The native routine's ulong result is returned unchanged, and this wrapper does not compare
    // it with the array's length.
    ulong ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferDouble_copyToDestination(swigCPtr, a_outputBuffer);
    return ret;
  }

  public ulong copyToBytes(byte[] a_outputBytes) {
    ulong ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferDouble_copyToBytes(swigCPtr, a_outputBytes);
    return ret;
  }

  /// <summary>
  /// An IntPtr does not keep this wrapper alive, so keep the wrapper referenced and undisposed
  /// while the address is in use.
  /// </summary>
  public IntPtr getDataPointer() {
    IntPtr ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferDouble_getDataPointer(swigCPtr);
    return ret;
  }

  public ConstBufferDouble() : this(PostProcessingCSharpWrapperPINVOKE.new_ConstBufferDouble(), true) {
  }

}

}
