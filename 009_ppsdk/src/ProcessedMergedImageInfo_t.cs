/*
 * Wraps a native record for merged image data as a disposable object whose properties forward each
 * get and set to PostProcessingCSharpWrapperPINVOKE. Only the pointer and an ownership flag live
 * on the managed side. The public constructor allocates and owns the record, while the internal
 * one may wrap a pointer freed elsewhere.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class ProcessedMergedImageInfo_t : IDisposable {
  private HandleRef swigCPtr;
  /// <summary>
  /// Decides whether Dispose calls delete_ProcessedMergedImageInfo_t. It is reset first so a repeat
  /// call cannot delete twice.
  /// </summary>
  protected bool swigCMemOwn;

  internal ProcessedMergedImageInfo_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ProcessedMergedImageInfo_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ProcessedMergedImageInfo_t() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // After the first run the handle is zero, so later calls skip the delete.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_ProcessedMergedImageInfo_t(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public uint size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_size_get(swigCPtr);
    } 
  }

  public uint spatial_size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_spatial_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_spatial_size_get(swigCPtr);
    } 
  }

  public uint spectral_size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_spectral_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_spectral_size_get(swigCPtr);
    } 
  }

  public uint number_of_frames {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_number_of_frames_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_number_of_frames_get(swigCPtr);
    } 
  }

  /// <summary>
  /// An int from the native side converts to the enum even if no member matches.
  /// </summary>
  public InterleaveDataType_e interleave_data_type {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_interleave_data_type_set(swigCPtr, (int)value);
    } 
    get {
      return (InterleaveDataType_e)PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_interleave_data_type_get(swigCPtr);
    } 
  }

  public double saturated_value {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_saturated_value_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_saturated_value_get(swigCPtr);
    } 
  }

  public ConstBufferDouble wavelengths {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_wavelengths_set(swigCPtr, ConstBufferDouble.getCPtr(value));
    } 
    get {
      // The result is non-owning: disposing it does not free native memory. A zero pointer gives
      // null.
      IntPtr cPtr = PostProcessingCSharpWrapperPINVOKE.ProcessedMergedImageInfo_t_wavelengths_get(swigCPtr);
      return (cPtr == IntPtr.Zero) ? null : new ConstBufferDouble(cPtr, false);
    } 
  }

  /// <summary>
  /// Creates the native record and marks it owned, so it must be disposed or finalized to be freed.
  /// </summary>
  public ProcessedMergedImageInfo_t() : this(PostProcessingCSharpWrapperPINVOKE.new_ProcessedMergedImageInfo_t(), true) {
  }

}

}
