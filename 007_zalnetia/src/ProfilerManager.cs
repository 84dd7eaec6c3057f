/*
 * Manages native profiler discovery through an object that the public constructor creates and
 * owns. The config file is read, then detectProfilers runs, and then indices below
 * getProfilerCount are passed to getProfilerByIndex. Each profiler wrapper it returns has no
 * ownership, so it depends on this manager.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Reads the profiler configuration and detects the 3-D line profilers.
/// </summary>
public class ProfilerManager : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ProfilerManager(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ProfilerManager obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ProfilerManager() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Deletes the native manager when it is owned. After that, any Profiler3D obtained from it holds
  /// a pointer this wrapper no longer guards.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_ProfilerManager(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public ProfilerManager() : this(ZalneTiaCSharpWrapperPINVOKE.new_ProfilerManager(), true) {
  }

  public bool readProfilerConfigFile(string a_path) {
    // The path is marshalled as a string. The bool comes directly from native code.
    bool ret = ZalneTiaCSharpWrapperPINVOKE.ProfilerManager_readProfilerConfigFile(swigCPtr, a_path);
    return ret;
  }

  public bool detectProfilers() {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.ProfilerManager_detectProfilers(swigCPtr);
    return ret;
  }

  public uint getProfilerCount() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.ProfilerManager_getProfilerCount(swigCPtr);
    return ret;
  }

  public Profiler3D getProfilerByIndex(uint a_index) {
    // A zero pointer gives null. Otherwise each call wraps the pointer anew with ownership false.
    IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.ProfilerManager_getProfilerByIndex(swigCPtr, a_index);
    Profiler3D ret = (cPtr == IntPtr.Zero) ? null : new Profiler3D(cPtr, false);
    return ret;
  }
}

}
