/*
 * Wraps one native image line and exposes its fields as properties. Each read of buffer, stage or
 * stat builds a new wrapper without ownership over memory inside the line, so the line must
 * outlive them all. Setters pass the given object's pointer into the native field.
 * timestamp_host_ns is copied by value.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// One acquired line (a spatial by spectral frame). Lines from Camera.getNextImage are not owned:
/// they stay valid until releaseImage.
/// </summary>
public class ImageLine : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ImageLine(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ImageLine obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ImageLine() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// With ownership false, Dispose deletes nothing and only drops the pointer. The native line's
  /// lifetime stays with whoever handed it out.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_ImageLine(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public ConstBufferUnsignedShort buffer {
    set {
      // A null value passes a zero pointer. What the native field does with it is left to the
      // native setter.
      ZalneTiaCSharpWrapperPINVOKE.ImageLine_buffer_set(swigCPtr, ConstBufferUnsignedShort.getCPtr(value));
    } 
    get {
      // Every get allocates a new wrapper and never caches it. A zero pointer yields null instead
      // of a wrapper over nothing.
      IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.ImageLine_buffer_get(swigCPtr);
      ConstBufferUnsignedShort ret = (cPtr == IntPtr.Zero) ? null : new ConstBufferUnsignedShort(cPtr, false);
      return ret;
    } 
  }

  public stage_metadata_t stage {
    set {
      ZalneTiaCSharpWrapperPINVOKE.ImageLine_stage_set(swigCPtr, stage_metadata_t.getCPtr(value));
    } 
    get {
      IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.ImageLine_stage_get(swigCPtr);
      // Like buffer, the metadata wrapper borrows memory from the line and never deletes it.
      stage_metadata_t ret = (cPtr == IntPtr.Zero) ? null : new stage_metadata_t(cPtr, false);
      return ret;
    } 
  }

  public frame_statistics_t stat {
    set {
      ZalneTiaCSharpWrapperPINVOKE.ImageLine_stat_set(swigCPtr, frame_statistics_t.getCPtr(value));
    } 
    get {
      IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.ImageLine_stat_get(swigCPtr);
      // The statistics wrapper also has ownership false. Disposing it only zeroes its own handle.
      frame_statistics_t ret = (cPtr == IntPtr.Zero) ? null : new frame_statistics_t(cPtr, false);
      return ret;
    } 
  }

  public ulong timestamp_host_ns {
    set {
      ZalneTiaCSharpWrapperPINVOKE.ImageLine_timestamp_host_ns_set(swigCPtr, value);
    } 
    get {
      // A plain ulong read, so the value stays valid after the line is released.
      ulong ret = ZalneTiaCSharpWrapperPINVOKE.ImageLine_timestamp_host_ns_get(swigCPtr);
      return ret;
    } 
  }
}

}
