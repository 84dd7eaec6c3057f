/*
 * Gives managed code access to a native buffer of unsigned chars. Unlike the other buffer
 * wrappers, it exposes the native data field as a pointer wrapper, and copyToDestination takes a
 * pointer wrapper, not a managed array. Contents can also be read as an UnsignedCharVector, copied
 * into a byte array, or reached by raw address. An owned buffer is freed once by Dispose or the
 * finalizer.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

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
    global::System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        // Only a wrapper created with ownership deletes the native buffer, and a borrowing wrapper
        // just forgets its pointer.
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_ConstBufferUnsignedChar(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public uint size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedChar_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedChar_size_get(swigCPtr);
    } 
  }

  public SWIGTYPE_p_unsigned_char data {
    set {
      // A null value becomes a zero address through getCPtr, so the native data field is set to
      // null.
      PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedChar_data_set(swigCPtr, SWIGTYPE_p_unsigned_char.getCPtr(value));
    } 
    get {
      IntPtr cPtr = PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedChar_data_get(swigCPtr);
      // A zero pointer yields null, and any other pointer is wrapped without ownership, so
      // disposing the returned object never frees the buffer's data.
      return (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_unsigned_char(cPtr, false);
    } 
  }

  public UnsignedCharVector getList() {
    // The vector takes ownership of its native storage and is freed independently of this buffer.
    UnsignedCharVector ret = new UnsignedCharVector(PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedChar_getList(swigCPtr), true);
    return ret;
  }

  public ulong copyToDestination(SWIGTYPE_p_unsigned_char a_outputBuffer) {
    // The destination is a raw native pointer wrapper, so the wrapper here cannot check its
    // capacity, and the ulong result is returned unchanged.
    ulong ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedChar_copyToDestination(swigCPtr, SWIGTYPE_p_unsigned_char.getCPtr(a_outputBuffer));
    return ret;
  }

  public ulong copyToBytes(byte[] a_outputBytes) {
    ulong ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedChar_copyToBytes(swigCPtr, a_outputBytes);
    return ret;
  }

  public IntPtr getDataPointer() {
    // Keep this wrapper alive and undisposed while the returned address is used.
    IntPtr ret = PostProcessingCSharpWrapperPINVOKE.ConstBufferUnsignedChar_getDataPointer(swigCPtr);
    return ret;
  }

  public ConstBufferUnsignedChar() : this(PostProcessingCSharpWrapperPINVOKE.new_ConstBufferUnsignedChar(), true) {
  }

}

}
