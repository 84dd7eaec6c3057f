/*
 * Wraps a native frame statistics record. frame_number and behind_frames read and write the native
 * fields through P/Invoke on each access, so nothing is cached on the managed side. Ownership
 * decides whether Dispose deletes the native object.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Acquisition counters of an image line.
/// </summary>
public class frame_statistics_t : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal frame_statistics_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(frame_statistics_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~frame_statistics_t() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// The lock and the zeroed pointer make repeated calls harmless. After disposal, the accessors
  /// pass a zero handle to native code.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_frame_statistics_t(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public ulong frame_number {
    set {
      ZalneTiaCSharpWrapperPINVOKE.frame_statistics_t_frame_number_set(swigCPtr, value);
    } 
    get {
      ulong ret = ZalneTiaCSharpWrapperPINVOKE.frame_statistics_t_frame_number_get(swigCPtr);
      return ret;
    } 
  }

  /// <summary>
  /// This is an unsigned 32-bit counter, while frame_number is 64-bit.
  /// </summary>
  public uint behind_frames {
    set {
      ZalneTiaCSharpWrapperPINVOKE.frame_statistics_t_behind_frames_set(swigCPtr, value);
    } 
    get {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.frame_statistics_t_behind_frames_get(swigCPtr);
      return ret;
    } 
  }
}

}
