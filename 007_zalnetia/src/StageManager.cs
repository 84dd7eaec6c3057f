/*
 * Wraps a native stage manager: each method passes the held native pointer to a matching
 * ZalneTiaCSharpWrapperPINVOKE call and returns its result. An instance made with the public
 * constructor owns its native object and deletes it once, on Dispose or in the finalizer, while
 * one built from an existing pointer with cMemoryOwn false only borrows it. Stages and external
 * shutters fetched by index come back as wrappers created with cMemoryOwn false.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Reads the auxiliary (stage) configuration and detects stages and external shutters. Devices it
/// hands out stay owned by the manager.
/// </summary>
public class StageManager : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal StageManager(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(StageManager obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~StageManager() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Runs under a lock so Dispose and the finalizer cannot both delete. Ownership is dropped before
  /// the delete and the pointer is zeroed afterwards, so any later call finds nothing to free.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_StageManager(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public StageManager() : this(ZalneTiaCSharpWrapperPINVOKE.new_StageManager(), true) {
  }

  public bool readStagesConfigFile(string a_path) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.StageManager_readStagesConfigFile(swigCPtr, a_path);
    return ret;
  }

  public bool detectStages() {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.StageManager_detectStages(swigCPtr);
    return ret;
  }

  public uint getStageCount() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.StageManager_getStageCount(swigCPtr);
    return ret;
  }

  public Stage getStageByIndex(uint a_index) {
    IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.StageManager_getStageByIndex(swigCPtr, a_index);
    // A zero pointer from the native call gives null instead of a wrapper.
    Stage ret = (cPtr == IntPtr.Zero) ? null : new Stage(cPtr, false);
    return ret;
  }

  public uint getExternalShutterCount() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.StageManager_getExternalShutterCount(swigCPtr);
    return ret;
  }

  public ExternalShutter getExternalShutterByIndex(uint a_index) {
    IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.StageManager_getExternalShutterByIndex(swigCPtr, a_index);
    ExternalShutter ret = (cPtr == IntPtr.Zero) ? null : new ExternalShutter(cPtr, false);
    return ret;
  }
}

}
