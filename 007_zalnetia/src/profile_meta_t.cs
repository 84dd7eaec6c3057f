/*
 * Wraps native per-profile acquisition data. UniformProfile.meta hands out instances of it without
 * ownership, while an owning instance deletes its native object once, on Dispose or finalization.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Acquisition data of one profile.
/// </summary>
public class profile_meta_t : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal profile_meta_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// UniformProfile's meta setter relies on this to pass a zero handle for null.
  /// </summary>
  internal static HandleRef getCPtr(profile_meta_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~profile_meta_t() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_profile_meta_t(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

}

}
