/*
 * Wraps a native stage metadata record, exposing target_speed_reached as a bool read and written
 * through P/Invoke on each access. An owning wrapper deletes the native record once, on Dispose or
 * in the finalizer, after which the pointer is zero.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Stage state recorded with an image line when stage metadata is included.
/// </summary>
public class stage_metadata_t : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal stage_metadata_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(stage_metadata_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~stage_metadata_t() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Runs the same steps whether called from Dispose or the finalizer. Only swigCMemOwn decides
  /// whether native memory is freed.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_stage_metadata_t(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public bool target_speed_reached {
    set {
      ZalneTiaCSharpWrapperPINVOKE.stage_metadata_t_target_speed_reached_set(swigCPtr, value);
    } 
    get {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.stage_metadata_t_target_speed_reached_get(swigCPtr);
      return ret;
    } 
  }
}

}
