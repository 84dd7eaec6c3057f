/*
 * Gives managed code access to a native buffer of floats. The native size field is exposed as a
 * property, and the contents can be read as a FloatVector, copied into a float or byte array, or
 * reached through a raw address. The public constructor allocates and owns the buffer, while the
 * internal one may only borrow a pointer; Dispose frees it only when owned.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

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
    global::System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          // Ownership is dropped before the delete call, so a second Dispose or a finalizer run
          // cannot free the buffer twice.
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_ConstBufferFloat(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public uint size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ConstBufferFloat_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ConstBufferFloat_size_get(swigCPtr);
    } 
  }

  public FloatVector getList() {
    // The returned FloatVector owns its own native storage and should be disposed by the caller on
    // its own.
    FloatVector ret = new FloatVector(PostProcessingCSharpWrapperPINVOKE.ConstBufferFloat_getList(swigCPtr), true);
    return ret;
  }

  public ulong copyToDestination(float[] a_outputBuffer) {
    // The array goes to the native routine as is, and its ulong result comes back unchanged.
    ulong ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferFloat_copyToDestination(swigCPtr, a_outputBuffer);
    return ret;
  }

  public ulong copyToBytes(byte[] a_outputBytes) {
    ulong ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferFloat_copyToBytes(swigCPtr, a_outputBytes);
    return ret;
  }

  /// <summary>
  /// The raw address stays meaningful only while this buffer is alive and undisposed.
  /// </summary>
  public IntPtr getDataPointer() {
    IntPtr ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferFloat_getDataPointer(swigCPtr);
    return ret;
  }

  public ConstBufferFloat() : this(PostProcessingCSharpWrapperPINVOKE.new_ConstBufferFloat(), true) {
  }

}

}
