/*
 * Wraps a native record of three doubles and a frame count as a disposable object. Each property
 * get and set goes straight to PostProcessingCSharpWrapperPINVOKE, so no value is held on the
 * managed side. The public constructor allocates the record and owns it, and Dispose or the
 * finalizer then calls delete_Temperatures_t once. Objects built through the internal constructor
 * with cMemoryOwn false never delete the record.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class Temperatures_t : IDisposable {
  private HandleRef swigCPtr;
  /// <summary>
  /// Controls whether Dispose deletes the native record. It is set false before the delete so a
  /// second call cannot free it again.
  /// </summary>
  protected bool swigCMemOwn;

  internal Temperatures_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Maps null to a zero handle so other wrappers can pass an absent record to native calls.
  /// </summary>
  internal static HandleRef getCPtr(Temperatures_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Temperatures_t() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // The lock serializes disposal with other threads. After the handle is reset, any further call
    // finds a zero pointer and skips the delete.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_Temperatures_t(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Reads and writes go to the native field each time, so two reads can differ if native code
  /// changes the record in between.
  /// </summary>
  public double temperature_start {
    set {
      PostProcessingCSharpWrapperPINVOKE.Temperatures_t_temperature_start_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.Temperatures_t_temperature_start_get(swigCPtr);
    } 
  }

  public double temperature_end {
    set {
      PostProcessingCSharpWrapperPINVOKE.Temperatures_t_temperature_end_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.Temperatures_t_temperature_end_get(swigCPtr);
    } 
  }

  public double temperature_calibration {
    set {
      PostProcessingCSharpWrapperPINVOKE.Temperatures_t_temperature_calibration_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.Temperatures_t_temperature_calibration_get(swigCPtr);
    } 
  }

  public uint number_of_frames {
    set {
      PostProcessingCSharpWrapperPINVOKE.Temperatures_t_number_of_frames_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.Temperatures_t_number_of_frames_get(swigCPtr);
    } 
  }

  /// <summary>
  /// Creates the native record and takes ownership so this wrapper frees it.
  /// </summary>
  public Temperatures_t() : this(PostProcessingCSharpWrapperPINVOKE.new_Temperatures_t(), true) {
  }

}

}
