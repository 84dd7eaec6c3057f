/*
 * Wraps native radiometric calibration constants and exposes only its pointer, through getCPtr,
 * and its lifetime handling. It deletes the native object on Dispose or finalization only when it
 * owns it.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Radiometric calibration constants of a camera or file header.
/// </summary>
public class calibration_parameters_t : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal calibration_parameters_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// A null wrapper yields a zero handle, which native calls receive as a null pointer.
  /// </summary>
  internal static HandleRef getCPtr(calibration_parameters_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~calibration_parameters_t() {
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
          ZalneTiaCSharpWrapperPINVOKE.delete_calibration_parameters_t(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

}

}
