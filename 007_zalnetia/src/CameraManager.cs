/*
 * Wraps a native camera manager behind a managed handle, and each method passes that handle to a
 * native entry point and returns its result unchanged. The public constructor creates the native
 * object and owns it. A caller reads the settings, detects the cameras and then fetches cameras by
 * index below getCount. Those Camera wrappers are built without ownership, so they depend on this
 * manager staying alive.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Reads the camera settings files and detects the cameras. Cameras it hands out stay owned by the
/// manager.
/// </summary>
public class CameraManager : IDisposable {
  /// <summary>
  /// HandleRef ties the native pointer to this wrapper. The wrapper stays reachable during a native
  /// call, so its finalizer cannot delete the object while the call runs.
  /// </summary>
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal CameraManager(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(CameraManager obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~CameraManager() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// lock(this) stops Dispose and the finalizer from both deleting the object. Clearing the flag
  /// and then the handle makes any later call a no-op.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_CameraManager(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public static string getLibraryVersion() {
    string ret = ZalneTiaCSharpWrapperPINVOKE.CameraManager_getLibraryVersion();
    return ret;
  }

  public CameraManager() : this(ZalneTiaCSharpWrapperPINVOKE.new_CameraManager(), true) {
  }

  public bool readSettingsFromPath(string a_path) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.CameraManager_readSettingsFromPath(swigCPtr, a_path);
    return ret;
  }

  public bool detectCameras(bool a_includeSimulated) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.CameraManager_detectCameras(swigCPtr, a_includeSimulated);
    return ret;
  }

  public uint getCount() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.CameraManager_getCount(swigCPtr);
    return ret;
  }

  public Camera getCameraByIndex(uint a_index) {
    // A zero pointer becomes null. Any other pointer gets a fresh wrapper with ownership false, so
    // disposing it never deletes the camera.
    IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.CameraManager_getCameraByIndex(swigCPtr, a_index);
    Camera ret = (cPtr == IntPtr.Zero) ? null : new Camera(cPtr, false);
    return ret;
  }
}

}
