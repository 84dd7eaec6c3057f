/*
 * Wraps a native record holding three uint values, defaultR, defaultG and defaultB, which are read
 * and written in native memory on every access. The public constructor allocates and owns the
 * record, and Dispose or the finalizer frees it once and then zeroes the handle.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class DefaultRGBBands_t : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal DefaultRGBBands_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// A null wrapper yields a zero handle so native calls get a null pointer.
  /// </summary>
  internal static HandleRef getCPtr(DefaultRGBBands_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~DefaultRGBBands_t() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    global::System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      // A zero handle means the object is already disposed or holds no pointer, and all cleanup is
      // skipped.
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_DefaultRGBBands_t(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Nothing is cached, so every get and set crosses into native code and reflects changes made
  /// through any other wrapper of the same record.
  /// </summary>
  public uint defaultR {
    set {
      PostProcessingCSharpWrapperPINVOKE.DefaultRGBBands_t_defaultR_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.DefaultRGBBands_t_defaultR_get(swigCPtr);
    } 
  }

  public uint defaultG {
    set {
      PostProcessingCSharpWrapperPINVOKE.DefaultRGBBands_t_defaultG_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.DefaultRGBBands_t_defaultG_get(swigCPtr);
    } 
  }

  public uint defaultB {
    set {
      PostProcessingCSharpWrapperPINVOKE.DefaultRGBBands_t_defaultB_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.DefaultRGBBands_t_defaultB_get(swigCPtr);
    } 
  }

  /// <summary>
  /// Takes ownership of a newly allocated native record.
  /// </summary>
  public DefaultRGBBands_t() : this(PostProcessingCSharpWrapperPINVOKE.new_DefaultRGBBands_t(), true) {
  }

}

}
