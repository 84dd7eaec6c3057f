/*
 * Gives managed code access to a native buffer of ints. Size reads and writes go to native memory,
 * and the data can be taken as an IntVector, copied into an int or byte array, or reached by raw
 * address. Each call passes the stored handle, which becomes zero after Dispose, and an owned
 * buffer is deleted only once.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class ConstBufferInt : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ConstBufferInt(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// A null argument becomes a zero handle instead of an exception.
  /// </summary>
  internal static HandleRef getCPtr(ConstBufferInt obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ConstBufferInt() {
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
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_ConstBufferInt(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public uint size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ConstBufferInt_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ConstBufferInt_size_get(swigCPtr);
    } 
  }

  public IntVector getList() {
    // Ownership true hands the new IntVector its own native storage to free on disposal.
    IntVector ret = new IntVector(PostProcessingCSharpWrapperPINVOKE.ConstBufferInt_getList(swigCPtr), true);
    return ret;
  }

  public ulong copyToDestination(int[] a_outputBuffer) {
    ulong ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferInt_copyToDestination(swigCPtr, a_outputBuffer);
    return ret;
  }

  public ulong copyToBytes(byte[] a_outputBytes) {
    // Any byte array is accepted here, and its length is not checked against the buffer by this
    // wrapper.
    ulong ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferInt_copyToBytes(swigCPtr, a_outputBytes);
    return ret;
  }

  /// <summary>
  /// Holding the address does not keep this wrapper or its buffer alive.
  /// </summary>
  public IntPtr getDataPointer() {
    IntPtr ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferInt_getDataPointer(swigCPtr);
    return ret;
  }

  public ConstBufferInt() : this(PostProcessingCSharpWrapperPINVOKE.new_ConstBufferInt(), true) {
  }

}

}
