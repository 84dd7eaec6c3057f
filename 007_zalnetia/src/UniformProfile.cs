/*
 * Wraps a native profile record whose meta and z_values fields are read and written through
 * P/Invoke accessors on the held pointer. The instance deletes the native object on Dispose or
 * finalization only when it owns it.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// One profile resampled onto a uniform x grid; z_values holds one height per point.
/// </summary>
public class UniformProfile : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal UniformProfile(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(UniformProfile obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~UniformProfile() {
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
          ZalneTiaCSharpWrapperPINVOKE.delete_UniformProfile(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// The getter wraps the pointer the native accessor returns, with cMemoryOwn false, or gives null
  /// for a zero pointer. The setter hands over the value's pointer, which is a zero handle when the
  /// value is null.
  /// </summary>
  public profile_meta_t meta {
    set {
      ZalneTiaCSharpWrapperPINVOKE.UniformProfile_meta_set(swigCPtr, profile_meta_t.getCPtr(value));
    } 
    get {
      IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.UniformProfile_meta_get(swigCPtr);
      profile_meta_t ret = (cPtr == IntPtr.Zero) ? null : new profile_meta_t(cPtr, false);
      return ret;
    } 
  }

  /// <summary>
  /// Follows the same pattern as meta, so the returned buffer wrapper is created without ownership.
  /// </summary>
  public ConstBufferFloat z_values {
    set {
      ZalneTiaCSharpWrapperPINVOKE.UniformProfile_z_values_set(swigCPtr, ConstBufferFloat.getCPtr(value));
    } 
    get {
      IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.UniformProfile_z_values_get(swigCPtr);
      ConstBufferFloat ret = (cPtr == IntPtr.Zero) ? null : new ConstBufferFloat(cPtr, false);
      return ret;
    } 
  }
}

}
