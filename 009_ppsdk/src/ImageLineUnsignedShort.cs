/*
 * Wraps a native image-line record carrying an unsigned short buffer together with its spectral
 * and spatial sizes, a frame index and two frame counts. Every property forwards to a native
 * getter or setter, so values are never cached in C# and changes made through another wrapper over
 * the same pointer show up immediately. Whether disposal deletes the native record depends on
 * swigCMemOwn, which the public constructor sets to true.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class ImageLineUnsignedShort : IDisposable {
  /// <summary>
  /// Handle to the native record; HandleRef keeps the wrapper reachable during native calls, and
  /// the handle becomes zero after dispose.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// Marks whether this wrapper must delete the native record; reset before deletion so the record
  /// is deleted at most once.
  /// </summary>
  protected bool swigCMemOwn;

  internal ImageLineUnsignedShort(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ImageLineUnsignedShort obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ImageLineUnsignedShort() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // Locked so concurrent disposal is serialized; the zero-handle test turns every call after the
    // first into a no-op.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_ImageLineUnsignedShort(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public ConstBufferUnsignedShort buffer {
    set {
      // Sends the handle of value to native code; null becomes a zero pointer instead of an
      // exception.
      PostProcessingCSharpWrapperPINVOKE.ImageLineUnsignedShort_buffer_set(swigCPtr, ConstBufferUnsignedShort.getCPtr(value));
    } 
    get {
      IntPtr cPtr = PostProcessingCSharpWrapperPINVOKE.ImageLineUnsignedShort_buffer_get(swigCPtr);
      // The buffer wrapper is created as non-owning, so disposing it leaves the buffer alone, and
      // a zero pointer is returned as null.
      return (cPtr == IntPtr.Zero) ? null : new ConstBufferUnsignedShort(cPtr, false);
    } 
  }

  public uint spectral_size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineUnsignedShort_spectral_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineUnsignedShort_spectral_size_get(swigCPtr);
    } 
  }

  public uint spatial_size {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineUnsignedShort_spatial_size_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineUnsignedShort_spatial_size_get(swigCPtr);
    } 
  }

  public uint frame_index {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineUnsignedShort_frame_index_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineUnsignedShort_frame_index_get(swigCPtr);
    } 
  }

  public uint number_of_frames_in_block {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineUnsignedShort_number_of_frames_in_block_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineUnsignedShort_number_of_frames_in_block_get(swigCPtr);
    } 
  }

  public uint number_of_frames {
    set {
      PostProcessingCSharpWrapperPINVOKE.ImageLineUnsignedShort_number_of_frames_set(swigCPtr, value);
    } 
    get {
      return PostProcessingCSharpWrapperPINVOKE.ImageLineUnsignedShort_number_of_frames_get(swigCPtr);
    } 
  }

  /// <summary>
  /// Allocates the native record and marks it owned, so this wrapper deletes it.
  /// </summary>
  public ImageLineUnsignedShort() : this(PostProcessingCSharpWrapperPINVOKE.new_ImageLineUnsignedShort(), true) {
  }

}

}
