/*
 * Wraps a native size record of spatial size, spectral size and frame count, each read and written
 * directly on the native side through PostProcessingCSharpWrapperPINVOKE with nothing cached in
 * C#.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class ImageSize_t : IDisposable {
  /// <summary>
  /// Native record handle; HandleRef keeps this wrapper alive during each native call.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when this wrapper deletes the native record; cleared first so deletion happens at most
  /// once.
  /// </summary>
  protected bool swigCMemOwn;

  internal ImageSize_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ImageSize_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ImageSize_t() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // The lock and zero-handle check make repeated Dispose calls safe no-ops after the first.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_ImageSize_t(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public uint spatial_size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageSize_t_spatial_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageSize_t_spatial_size_get(swigCPtr);
    } 
  }

  public uint spectral_size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageSize_t_spectral_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageSize_t_spectral_size_get(swigCPtr);
    } 
  }

  public uint number_of_frames {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageSize_t_number_of_frames_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageSize_t_number_of_frames_get(swigCPtr);
    } 
  }

  /// <summary>
  /// Allocates a native size record owned by this wrapper.
  /// </summary>
  public ImageSize_t() : this(PostProcessingCSharpWrapperPINVOKE.new_ImageSize_t(), true) {
  }

}

}
