/*
 * Wraps a native calibration record in a disposable object whose properties read and write the
 * native fields directly through PostProcessingCSharpWrapperPINVOKE, with no managed copy kept.
 * Who frees the native memory is fixed at construction. The public constructor allocates the
 * record and owns it, while the internal constructor can wrap a pointer that something else frees.
 * Dispose or the finalizer releases an owned record once and then zeroes the handle.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class CalibrationParameters_t : IDisposable {
  private HandleRef swigCPtr;
  /// <summary>
  /// True only while this wrapper must free the native record. It is cleared before the delete call
  /// so that the record is deleted at most once.
  /// </summary>
  protected bool swigCMemOwn;

  internal CalibrationParameters_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(CalibrationParameters_t obj) {
    // A null wrapper maps to a zero handle, so native calls receive a null pointer instead of this
    // method throwing.
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~CalibrationParameters_t() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    global::System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // The lock and the zero check make repeated or concurrent Dispose and finalizer runs harmless,
    // because only the first run that sees a live handle does any work.
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_CalibrationParameters_t(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Each accessor below goes to the native field on every call, so a write is seen by any other
  /// wrapper of the same pointer. The wrapper checks no ranges beyond those the C# types impose,
  /// such as 0 to 65535 for the ushort fields.
  /// </summary>
  public double pixelsize_x {
    set {
      PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_pixelsize_x_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_pixelsize_x_get(swigCPtr);
    } 
  }

  public double pixelsize_y {
    set {
      PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_pixelsize_y_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_pixelsize_y_get(swigCPtr);
    } 
  }

  public double aperture_size {
    set {
      PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_aperture_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_aperture_size_get(swigCPtr);
    } 
  }

  public double SF {
    set {
      PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_SF_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_SF_get(swigCPtr);
    } 
  }

  public uint dw {
    set {
      PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_dw_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_dw_get(swigCPtr);
    } 
  }

  public ushort max_pixel_value {
    set {
      PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_max_pixel_value_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_max_pixel_value_get(swigCPtr);
    } 
  }

  public ushort bitshift {
    set {
      PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_bitshift_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_bitshift_get(swigCPtr);
    } 
  }

  public uint integration_time {
    set {
      PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_integration_time_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_integration_time_get(swigCPtr);
    } 
  }

  public uint calib_available {
    set {
      PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_calib_available_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.CalibrationParameters_t_calib_available_get(swigCPtr);
    } 
  }

  /// <summary>
  /// Allocates a new native record and takes ownership of it, so Dispose will delete it.
  /// </summary>
  public CalibrationParameters_t() : this(PostProcessingCSharpWrapperPINVOKE.new_CalibrationParameters_t(), true) {
  }

}

}
