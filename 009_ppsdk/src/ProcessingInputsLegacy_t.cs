/*
 * Holds the inputs of a native processing call as a disposable wrapper. There are four string
 * fields and a pair of uint frame bounds, each read and written directly in the native struct
 * through PostProcessingCSharpWrapperPINVOKE. The public constructor allocates and owns the
 * struct, so Dispose or the finalizer deletes it. The internal constructor can wrap a struct owned
 * elsewhere.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class ProcessingInputsLegacy_t : IDisposable {
  private HandleRef swigCPtr;
  /// <summary>
  /// True only when this wrapper must delete the native struct. Dispose clears it before deleting
  /// so the delete runs once.
  /// </summary>
  protected bool swigCMemOwn;

  internal ProcessingInputsLegacy_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ProcessingInputsLegacy_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ProcessingInputsLegacy_t() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // Resetting the handle under the lock turns a repeated Dispose into a no-op.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_ProcessingInputsLegacy_t(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// The string is handed to the native setter on every set, and each get asks the native side
  /// again.
  /// </summary>
  public string image_file {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessingInputsLegacy_t_image_file_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessingInputsLegacy_t_image_file_get(swigCPtr);
    } 
  }

  public string out_image_file {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessingInputsLegacy_t_out_image_file_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessingInputsLegacy_t_out_image_file_get(swigCPtr);
    } 
  }

  public string reference_reflectance_file {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessingInputsLegacy_t_reference_reflectance_file_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessingInputsLegacy_t_reference_reflectance_file_get(swigCPtr);
    } 
  }

  public string reflectance_target_file {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessingInputsLegacy_t_reflectance_target_file_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessingInputsLegacy_t_reflectance_target_file_get(swigCPtr);
    } 
  }

  /// <summary>
  /// Any uint is passed straight through. Its relation to end_frame_reflectance_target is not
  /// checked on this side.
  /// </summary>
  public uint start_frame_reflectance_target {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessingInputsLegacy_t_start_frame_reflectance_target_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessingInputsLegacy_t_start_frame_reflectance_target_get(swigCPtr);
    } 
  }

  public uint end_frame_reflectance_target {
    set {
      PostProcessingCSharpWrapperPINVOKE.ProcessingInputsLegacy_t_end_frame_reflectance_target_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ProcessingInputsLegacy_t_end_frame_reflectance_target_get(swigCPtr);
    } 
  }

  /// <summary>
  /// Allocates the native struct and takes ownership of it.
  /// </summary>
  public ProcessingInputsLegacy_t() : this(PostProcessingCSharpWrapperPINVOKE.new_ProcessingInputsLegacy_t(), true) {
  }

}

}
