/*
 * Exposes a native image-line record holding a double buffer with its spectral and spatial sizes,
 * a frame index and two frame counts. Each property getter and setter reads or writes the native
 * field directly, so the C# object caches nothing and two wrappers over the same pointer see each
 * other's changes. The native record is deleted only by a wrapper that created it or was given
 * ownership.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class ImageLineDouble : IDisposable {
  /// <summary>
  /// Handle to the native record; HandleRef keeps this wrapper alive across each native call, and
  /// the handle is zeroed on dispose.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// Whether Dispose must delete the native record; cleared before deletion so repeated disposal
  /// cannot delete twice.
  /// </summary>
  protected bool swigCMemOwn;

  internal ImageLineDouble(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ImageLineDouble obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ImageLineDouble() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // The lock and zero-handle check let Dispose run any number of times, from user code or the
    // finalizer, with only the first call doing work.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_ImageLineDouble(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public ConstBufferDouble buffer {
    set {
      // Passes the handle of value to the native setter; a null value passes a zero pointer.
      PostProcessingCSharpWrapperPINVOKE.ImageLineDouble_buffer_set(swigCPtr, ConstBufferDouble.getCPtr(value));
    } 
    get {
      IntPtr cPtr = PostProcessingCSharpWrapperPINVOKE.ImageLineDouble_buffer_get(swigCPtr);
      // Returns a non-owning wrapper, so disposing it leaves the buffer to whoever owns the
      // record; a zero pointer comes back as null.
      return (cPtr == IntPtr.Zero) ? null : new ConstBufferDouble(cPtr, false);
    } 
  }

  public uint spectral_size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineDouble_spectral_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineDouble_spectral_size_get(swigCPtr);
    } 
  }

  public uint spatial_size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineDouble_spatial_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineDouble_spatial_size_get(swigCPtr);
    } 
  }

  public uint frame_index {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineDouble_frame_index_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineDouble_frame_index_get(swigCPtr);
    } 
  }

  public uint number_of_frames_in_block {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineDouble_number_of_frames_in_block_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineDouble_number_of_frames_in_block_get(swigCPtr);
    } 
  }

  public uint number_of_frames {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineDouble_number_of_frames_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineDouble_number_of_frames_get(swigCPtr);
    } 
  }

  /// <summary>
  /// Allocates a new native record owned by this wrapper.
  /// </summary>
  public ImageLineDouble() : this(PostProcessingCSharpWrapperPINVOKE.new_ImageLineDouble(), true) {
  }

}

}
