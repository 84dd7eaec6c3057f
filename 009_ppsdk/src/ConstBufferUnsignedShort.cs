/*
 * Gives managed code access to a native buffer of unsigned shorts. Size is read and written in
 * native memory, and the contents can be taken as an UnsignedShortVector, copied into a ushort or
 * byte array, or reached by raw address. Ownership follows the constructor used, and Dispose frees
 * an owned buffer once, then zeroes the handle.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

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
    global::System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      // The zero check together with the lock makes Dispose safe to call more than once.
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_ConstBufferUnsignedShort(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public uint size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedShort_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedShort_size_get(swigCPtr);
    } 
  }

  public UnsignedShortVector getList() {
    // The returned vector owns its native copy and should be disposed by the caller.
    UnsignedShortVector ret = new UnsignedShortVector(PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedShort_getList(swigCPtr), true);
    return ret;
  }

  public ulong copyToDestination(ushort[] a_outputBuffer) {
    // The ushort array is handed to the native copy routine, and its ulong result is passed back
    // unchanged.
    ulong ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedShort_copyToDestination(swigCPtr, a_outputBuffer);
    return ret;
  }

  public ulong copyToBytes(byte[] a_outputBytes) {
    // Neither array length nor buffer size is checked in this wrapper before the call.
    ulong ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedShort_copyToBytes(swigCPtr, a_outputBytes);
    return ret;
  }

  /// <summary>
  /// Nothing here ties the raw address to this wrapper's lifetime, so do not use it after disposal.
  /// </summary>
  public IntPtr getDataPointer() {
    IntPtr ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedShort_getDataPointer(swigCPtr);
    return ret;
  }

  public ConstBufferUnsignedShort() : this(PostProcessingCSharpWrapperPINVOKE.new_ConstBufferUnsignedShort(), true) {
  }

}

}
