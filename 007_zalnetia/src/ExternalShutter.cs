/*
 * Controls a native shutter through P/Invoke: it opens and closes the shutter and reads its state
 * and id. Lifetime follows the same pattern as the other wrappers: swigCPtr names the native
 * object, and Dispose deletes it only when swigCMemOwn is set.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

public class ExternalShutter : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ExternalShutter(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ExternalShutter obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(ExternalShutter obj) {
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

  ~ExternalShutter() {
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
          ZalneTiaCSharpWrapperPINVOKE.delete_ExternalShutter(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public ReturnCode openShutter() {
    // The native integer is cast to ReturnCode without any check; a value not listed in the enum
    // still passes through as a number.
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.ExternalShutter_openShutter(swigCPtr);
    return ret;
  }

  public ReturnCode closeShutter() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.ExternalShutter_closeShutter(swigCPtr);
    return ret;
  }

  /// <summary>
  /// The open state is written into a_isOpen, and the status comes back separately as the
  /// ReturnCode.
  /// </summary>
  public ReturnCode isShutterOpen(ref bool a_isOpen) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.ExternalShutter_isShutterOpen(swigCPtr, ref a_isOpen);
    return ret;
  }

  public ShutterStatus getStatus() {
    ShutterStatus ret = (ShutterStatus)ZalneTiaCSharpWrapperPINVOKE.ExternalShutter_getStatus(swigCPtr);
    return ret;
  }

  public string getId() {
    string ret = ZalneTiaCSharpWrapperPINVOKE.ExternalShutter_getId(swigCPtr);
    return ret;
  }

}

}
