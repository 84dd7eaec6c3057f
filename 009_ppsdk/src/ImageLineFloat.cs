/*
 * Gives C# access to a native image-line record whose buffer holds floats, alongside spectral and
 * spatial sizes, a frame index and two frame counts. Properties hold no managed copy: each get or
 * set goes straight to the native field through PostProcessingCSharpWrapperPINVOKE. Ownership of
 * the record follows swigCMemOwn, set by whichever constructor made the wrapper.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class ImageLineFloat : IDisposable {
  /// <summary>
  /// Native record handle; HandleRef prevents collection of this wrapper while a native call is
  /// using it.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// Cleared before the native delete call so a later Dispose or the finalizer never deletes the
  /// same record again.
  /// </summary>
  protected bool swigCMemOwn;

  internal ImageLineFloat(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ImageLineFloat obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ImageLineFloat() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // Serializes disposal; once the handle is zero, later calls skip all work.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_ImageLineFloat(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public ConstBufferFloat buffer {
    set {
      // A null value reaches native code as a zero pointer rather than throwing.
      PostProcessingCSharpWrapperPINVOKE.ImageLineFloat_buffer_set(swigCPtr, ConstBufferFloat.getCPtr(value));
    } 
    get {
      IntPtr cPtr = PostProcessingCSharpWrapperPINVOKE.ImageLineFloat_buffer_get(swigCPtr);
      // The returned wrapper does not own the buffer, so disposing it frees nothing; a zero native
      // pointer yields null.
      return (cPtr == IntPtr.Zero) ? null : new ConstBufferFloat(cPtr, false);
    } 
  }

  public uint spectral_size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineFloat_spectral_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineFloat_spectral_size_get(swigCPtr);
    } 
  }

  public uint spatial_size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineFloat_spatial_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineFloat_spatial_size_get(swigCPtr);
    } 
  }

  public uint frame_index {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineFloat_frame_index_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineFloat_frame_index_get(swigCPtr);
    } 
  }

  public uint number_of_frames_in_block {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineFloat_number_of_frames_in_block_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineFloat_number_of_frames_in_block_get(swigCPtr);
    } 
  }

  public uint number_of_frames {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineFloat_number_of_frames_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineFloat_number_of_frames_get(swigCPtr);
    } 
  }

  /// <summary>
  /// Creates a native record that this wrapper owns and deletes on dispose.
  /// </summary>
  public ImageLineFloat() : this(PostProcessingCSharpWrapperPINVOKE.new_ImageLineFloat(), true) {
  }

}

}
