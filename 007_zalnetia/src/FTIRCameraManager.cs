/*
 * Creates a native camera manager, either from a path or with no arguments, and hands out the
 * cameras it holds. detectCameras and readCameraConfigFile act on the native manager.
 * getCameraCount and getCameraByIndex read what the manager currently holds. Cameras come back as
 * borrowed FTIRCamera wrappers, so the native side keeps ownership of them.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

public class FTIRCameraManager : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal FTIRCameraManager(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(FTIRCameraManager obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(FTIRCameraManager obj) {
    if (obj != null) {
      if (!obj.swigCMemOwn)
        throw new ApplicationException("Cannot release ownership as memory is not owned");
      HandleRef ptr = obj.swigCPtr;
      obj.swigCMemOwn = false;
      obj.Dispose();
      return ptr;
    } else {
      return new HandleRef(null, IntPtr.Zero);
    }
  }

  ~FTIRCameraManager() {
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
          ZalneTiaCSharpWrapperPINVOKE.delete_FTIRCameraManager(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public FTIRCameraManager(string a_path) : this(ZalneTiaCSharpWrapperPINVOKE.new_FTIRCameraManager__SWIG_0(a_path), true) {
  }

  public FTIRCameraManager() : this(ZalneTiaCSharpWrapperPINVOKE.new_FTIRCameraManager__SWIG_1(), true) {
  }

  public bool readCameraConfigFile(string a_path) {
    // Success is reported only as a bool; no exception is raised here on failure.
    bool ret = ZalneTiaCSharpWrapperPINVOKE.FTIRCameraManager_readCameraConfigFile(swigCPtr, a_path);
    return ret;
  }

  public bool detectCameras() {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.FTIRCameraManager_detectCameras(swigCPtr);
    return ret;
  }

  public uint getCameraCount() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.FTIRCameraManager_getCameraCount(swigCPtr);
    return ret;
  }

  public FTIRCamera getCameraByIndex(uint a_index) {
    IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.FTIRCameraManager_getCameraByIndex(swigCPtr, a_index);
    // A zero pointer gives null. Otherwise the wrapper is created with ownership false, so
    // disposing it never deletes the native camera.
    FTIRCamera ret = (cPtr == IntPtr.Zero) ? null : new FTIRCamera(cPtr, false);
    return ret;
  }

}

}
