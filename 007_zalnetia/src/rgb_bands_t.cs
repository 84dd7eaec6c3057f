/*
 * Wraps a native record of three band indexes, r, g and b. Each is an unsigned 32-bit value read
 * and written through its own P/Invoke getter and setter on every access. Dispose deletes the
 * native record only when this wrapper owns it, and clears the pointer under a lock so repeated
 * calls are harmless.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Default red, green and blue band indexes of a camera or file.
/// </summary>
public class rgb_bands_t : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal rgb_bands_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(rgb_bands_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~rgb_bands_t() {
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
          ZalneTiaCSharpWrapperPINVOKE.delete_rgb_bands_t(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Any uint is passed unchanged to the native setter, and each read is a fresh native call.
  /// </summary>
  public uint r {
    set {
      ZalneTiaCSharpWrapperPINVOKE.rgb_bands_t_r_set(swigCPtr, value);
    } 
    get {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.rgb_bands_t_r_get(swigCPtr);
      return ret;
    } 
  }

  public uint g {
    set {
      ZalneTiaCSharpWrapperPINVOKE.rgb_bands_t_g_set(swigCPtr, value);
    } 
    get {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.rgb_bands_t_g_get(swigCPtr);
      return ret;
    } 
  }

  public uint b {
    set {
      ZalneTiaCSharpWrapperPINVOKE.rgb_bands_t_b_set(swigCPtr, value);
    } 
    get {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.rgb_bands_t_b_get(swigCPtr);
      return ret;
    } 
  }
}

}
