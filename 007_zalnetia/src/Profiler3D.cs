/*
 * Controls one native 3-D line profiler through a wrapper that ProfilerManager hands out without
 * ownership. init, start and stop return the native int cast to ReturnCode. getUniformProfile
 * hands back a new UniformProfile that the caller owns.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Wrapper for one native 3-D line profiler, owned by its ProfilerManager.
/// </summary>
public class Profiler3D : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Profiler3D(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Profiler3D obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Profiler3D() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// A profiler from getProfilerByIndex has ownership false, so Dispose here only drops the handle
  /// and never deletes the native profiler.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_Profiler3D(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public ReturnCode init() {
    // The cast keeps any int, so a code that no enum member names is still returned as that
    // number. A negative value means an error.
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Profiler3D_init(swigCPtr);
    return ret;
  }

  public uint getProfileSize() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Profiler3D_getProfileSize(swigCPtr);
    return ret;
  }

  public ReturnCode start() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Profiler3D_start(swigCPtr);
    return ret;
  }

  public ReturnCode stop() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Profiler3D_stop(swigCPtr);
    return ret;
  }

  public UniformProfile getUniformProfile() {
    // The wrapper is created with ownership true, so the caller must dispose each returned
    // profile, or the finalizer deletes it.
    UniformProfile ret = new UniformProfile(ZalneTiaCSharpWrapperPINVOKE.Profiler3D_getUniformProfile(swigCPtr), true);
    return ret;
  }
}

}
