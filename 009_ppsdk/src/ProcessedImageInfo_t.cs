/*
 * Exposes a native image-description record to C# as a disposable object whose properties read and
 * write the native fields through PostProcessingCSharpWrapperPINVOKE. The object keeps only a
 * pointer and an ownership flag, so every get is a fresh native call and nothing is cached here.
 * The public constructor allocates the record and owns it. The internal constructor can wrap a
 * pointer that someone else frees.
 */
namespace ppsdk
{

using System;
using System.Runtime.InteropServices;

public class ProcessedImageInfo_t : IDisposable {
  private HandleRef swigCPtr;
  /// <summary>
  /// When true, Dispose deletes the native record. It is cleared before the delete so the record is
  /// freed at most once.
  /// </summary>
  protected bool swigCMemOwn;

  internal ProcessedImageInfo_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Lets other wrappers pass this object into native calls. A null object becomes a zero handle
  /// rather than throwing.
  /// </summary>
  internal static HandleRef getCPtr(ProcessedImageInfo_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ProcessedImageInfo_t() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // The lock, the zero-pointer check and the reset below make any later Dispose call do nothing.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_ProcessedImageInfo_t(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public uint size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_size_get(swigCPtr);
    } 
  }

  public uint spatial_size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_spatial_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_spatial_size_get(swigCPtr);
    } 
  }

  public uint spectral_size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_spectral_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_spectral_size_get(swigCPtr);
    } 
  }

  public uint spatial_bin {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_spatial_bin_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_spatial_bin_get(swigCPtr);
    } 
  }

  public uint spectral_bin {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_spectral_bin_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_spectral_bin_get(swigCPtr);
    } 
  }

  /// <summary>
  /// The value crosses as an int. A native value with no matching enum member still converts
  /// without error.
  /// </summary>
  public InterleaveDataType_e interleave_data_type {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_interleave_data_type_set(swigCPtr, (int)value);
    } 
    get {
      return (InterleaveDataType_e)PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_interleave_data_type_get(swigCPtr);
    } 
  }

  public Method_t applied_methods {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_applied_methods_set(swigCPtr, Method_t.getCPtr(value));
    } 
    get {
      // The wrapper built here does not own the pointer, so disposing it never deletes native
      // memory. A zero pointer yields null.
      IntPtr cPtr = PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_applied_methods_get(swigCPtr);
      return (cPtr == IntPtr.Zero) ? null : new Method_t(cPtr, false);
    } 
  }

  public CalibrationMethod_e calibration_method {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_calibration_method_set(swigCPtr, (int)value);
    } 
    get {
      return (CalibrationMethod_e)PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_calibration_method_get(swigCPtr);
    } 
  }

  public Resampling_e resampling_direction {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_resampling_direction_set(swigCPtr, (int)value);
    } 
    get {
      return (Resampling_e)PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_resampling_direction_get(swigCPtr);
    } 
  }

  public double saturated_value {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_saturated_value_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_saturated_value_get(swigCPtr);
    } 
  }

  public ConstBufferDouble wavelengths {
    set {
      // Only the buffer's pointer is passed, so a null value reaches the native setter as a zero
      // pointer.
      PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_wavelengths_set(swigCPtr, ConstBufferDouble.getCPtr(value));
    } 
    get {
      IntPtr cPtr = PostProcessingCSharpWrapperPINVOKE.ProcessedImageInfo_t_wavelengths_get(swigCPtr);
      return (cPtr == IntPtr.Zero) ? null : new ConstBufferDouble(cPtr, false);
    } 
  }

  /// <summary>
  /// Allocates a new native record and takes ownership of it, so Dispose or the finalizer frees it.
  /// </summary>
  public ProcessedImageInfo_t() : this(PostProcessingCSharpWrapperPINVOKE.new_ProcessedImageInfo_t(), true) {
  }

}

}
