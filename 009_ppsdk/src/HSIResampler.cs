/*
 * Holds a handle to a native resampler object and forwards every public call to
 * PostProcessingCSharpWrapperPINVOKE, turning wrapper arguments into raw handles with getCPtr and
 * enums into ints. Weight resampling is a three-step cycle: allocateSpaceOfWeightsOfResampling
 * creates a weights object from the spatial, spectral and resampled sizes,
 * calculateWeightsOfResampling fills it, and deAllocateSpaceOfWeightsOfResampling releases it.
 * Frame resizing and along-track interpolation each pair an initialize call, which reports status
 * through an out int, with a per-frame call that returns a new float buffer. Nothing in this class
 * checks that the initialize call came first. Overloads that drop trailing arguments call separate
 * native entry points.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class HSIResampler : IDisposable {
  /// <summary>
  /// Native object address wrapped in a HandleRef, which keeps this wrapper reachable for the
  /// length of each native call so the finalizer cannot free the object mid-call; replaced by a
  /// zero handle once disposed.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when this wrapper is responsible for deleting the native object; cleared just before
  /// deletion so a second Dispose cannot delete it again.
  /// </summary>
  protected bool swigCMemOwn;

  /// <summary>
  /// Adopts an existing native pointer; passing false for cMemoryOwn makes this a borrowed view
  /// whose Dispose only drops the handle.
  /// </summary>
  internal HSIResampler(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// A null wrapper maps to a zero handle, so native code receives a null pointer instead of the
  /// call throwing NullReferenceException.
  /// </summary>
  internal static HandleRef getCPtr(HSIResampler obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Runs only if Dispose was never called, so an owned native object is still deleted when the
  /// wrapper is collected.
  /// </summary>
  ~HSIResampler() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    // The native object is already released at this point, so the finalizer has nothing left to
    // do.
    System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // Locking serializes concurrent Dispose calls, and the zero-handle check makes every call
    // after the first a no-op.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_HSIResampler(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Creates a fresh native resampler and marks it owned, so Dispose or the finalizer deletes it.
  /// </summary>
  public HSIResampler() : this(PostProcessingCSharpWrapperPINVOKE.new_HSIResampler(), true) {
  }

  public SWIGTYPE_p_zalnetia__postprocessing__ResamplingWeights_tT_double_t allocateSpaceOfWeightsOfResampling(uint a_spatialSize, uint a_spectralSize, uint a_resampledSize, ResamplingType_e a_resamplingType) {
    // The returned wrapper is marked as owning the native weights object, so its own Dispose or
    // finalizer deletes that object.
    return new SWIGTYPE_p_zalnetia__postprocessing__ResamplingWeights_tT_double_t(PostProcessingCSharpWrapperPINVOKE.HSIResampler_allocateSpaceOfWeightsOfResampling(swigCPtr, a_spatialSize, a_spectralSize, a_resampledSize, (int)a_resamplingType), true);
  }

  public void deAllocateSpaceOfWeightsOfResampling(SWIGTYPE_p_zalnetia__postprocessing__ResamplingWeights_tT_double_t a_weightsAndIndices) {
    PostProcessingCSharpWrapperPINVOKE.HSIResampler_deAllocateSpaceOfWeightsOfResampling(swigCPtr, SWIGTYPE_p_zalnetia__postprocessing__ResamplingWeights_tT_double_t.getCPtr(a_weightsAndIndices));
    // Native errors raised during the call are held in SWIGPendingException and rethrown here as a
    // managed exception before control returns to the caller.
    if (PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Passes an explicit thread count; the parameterless overload below calls a different native
  /// entry point that takes no count.
  /// </summary>
  public void setNumberOfThreads(int a_numberOfThreads) {
    PostProcessingCSharpWrapperPINVOKE.HSIResampler_setNumberOfThreads__SWIG_0(swigCPtr, a_numberOfThreads);
  }

  public void setNumberOfThreads() {
    PostProcessingCSharpWrapperPINVOKE.HSIResampler_setNumberOfThreads__SWIG_1(swigCPtr);
  }

  public ReturnCode_e calculateWeightsOfResampling(ConstBufferDouble a_calibrationMatrix, ConstBufferDouble a_resampledPositions, SWIGTYPE_p_zalnetia__postprocessing__ResamplingWeights_tT_double_t a_weightsAndIndices, ResamplingType_e a_resamplingType, ResamplingMethod_e a_resamplingMethod) {
    // The int from native code is cast straight to ReturnCode_e with no range check, so a value
    // outside the enum comes back as a bare number.
    int ret = PostProcessingCSharpWrapperPINVOKE.HSIResampler_calculateWeightsOfResampling__SWIG_0(swigCPtr, ConstBufferDouble.getCPtr(a_calibrationMatrix), ConstBufferDouble.getCPtr(a_resampledPositions), SWIGTYPE_p_zalnetia__postprocessing__ResamplingWeights_tT_double_t.getCPtr(a_weightsAndIndices), (int)a_resamplingType, (int)a_resamplingMethod);
    if (PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return (ReturnCode_e)ret;
  }

  /// <summary>
  /// Same as the overload above but without a ResamplingMethod_e, so the method is left to the
  /// native entry point it calls.
  /// </summary>
  public ReturnCode_e calculateWeightsOfResampling(ConstBufferDouble a_calibrationMatrix, ConstBufferDouble a_resampledPositions, SWIGTYPE_p_zalnetia__postprocessing__ResamplingWeights_tT_double_t a_weightsAndIndices, ResamplingType_e a_resamplingType) {
    int ret = PostProcessingCSharpWrapperPINVOKE.HSIResampler_calculateWeightsOfResampling__SWIG_1(swigCPtr, ConstBufferDouble.getCPtr(a_calibrationMatrix), ConstBufferDouble.getCPtr(a_resampledPositions), SWIGTYPE_p_zalnetia__postprocessing__ResamplingWeights_tT_double_t.getCPtr(a_weightsAndIndices), (int)a_resamplingType);
    if (PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return (ReturnCode_e)ret;
  }

  public ReturnCode_e resampleImage(ConstBufferDouble a_image, ConstBufferDouble a_calibrationMatrix, ConstBufferDouble a_resampledPositions, uint a_spatialSize, uint a_spectralSize, ResamplingType_e a_resamplingType, SWIGTYPE_p_zalnetia__postprocessing__Buffer_tT_double_t a_resampledImage, uint a_numberOfFrames, ResamplingMethod_e a_resamplingMethod) {
    // Output goes into a_resampledImage rather than being returned; the return value only carries
    // status, and a pending native exception is thrown before that status can be seen.
    int ret = PostProcessingCSharpWrapperPINVOKE.HSIResampler_resampleImage__SWIG_0(swigCPtr, ConstBufferDouble.getCPtr(a_image), ConstBufferDouble.getCPtr(a_calibrationMatrix), ConstBufferDouble.getCPtr(a_resampledPositions), a_spatialSize, a_spectralSize, (int)a_resamplingType, SWIGTYPE_p_zalnetia__postprocessing__Buffer_tT_double_t.getCPtr(a_resampledImage), a_numberOfFrames, (int)a_resamplingMethod);
    if (PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return (ReturnCode_e)ret;
  }

  public ReturnCode_e resampleImage(ConstBufferDouble a_image, ConstBufferDouble a_calibrationMatrix, ConstBufferDouble a_resampledPositions, uint a_spatialSize, uint a_spectralSize, ResamplingType_e a_resamplingType, SWIGTYPE_p_zalnetia__postprocessing__Buffer_tT_double_t a_resampledImage, uint a_numberOfFrames) {
    // Omits a_resamplingMethod and otherwise matches the overload above.
    int ret = PostProcessingCSharpWrapperPINVOKE.HSIResampler_resampleImage__SWIG_1(swigCPtr, ConstBufferDouble.getCPtr(a_image), ConstBufferDouble.getCPtr(a_calibrationMatrix), ConstBufferDouble.getCPtr(a_resampledPositions), a_spatialSize, a_spectralSize, (int)a_resamplingType, SWIGTYPE_p_zalnetia__postprocessing__Buffer_tT_double_t.getCPtr(a_resampledImage), a_numberOfFrames);
    if (PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return (ReturnCode_e)ret;
  }

  public ReturnCode_e resampleImage(ConstBufferDouble a_image, ConstBufferDouble a_calibrationMatrix, ConstBufferDouble a_resampledPositions, uint a_spatialSize, uint a_spectralSize, ResamplingType_e a_resamplingType, SWIGTYPE_p_zalnetia__postprocessing__Buffer_tT_double_t a_resampledImage) {
    // Omits both a_numberOfFrames and a_resamplingMethod.
    int ret = PostProcessingCSharpWrapperPINVOKE.HSIResampler_resampleImage__SWIG_2(swigCPtr, ConstBufferDouble.getCPtr(a_image), ConstBufferDouble.getCPtr(a_calibrationMatrix), ConstBufferDouble.getCPtr(a_resampledPositions), a_spatialSize, a_spectralSize, (int)a_resamplingType, SWIGTYPE_p_zalnetia__postprocessing__Buffer_tT_double_t.getCPtr(a_resampledImage));
    if (PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return (ReturnCode_e)ret;
  }

  public void initializeResizingOfImageFrame(float a_offset, float a_sizeFromOffset, uint a_newSize, uint a_spatialSize, uint a_spectralSize, out int a_returnCode, ResamplingType_e a_direction) {
    // Status arrives only through a_returnCode, because this call does not check
    // SWIGPendingException; inspect it before calling resizeImageFrame.
    PostProcessingCSharpWrapperPINVOKE.HSIResampler_initializeResizingOfImageFrame__SWIG_0(swigCPtr, a_offset, a_sizeFromOffset, a_newSize, a_spatialSize, a_spectralSize, out a_returnCode, (int)a_direction);
  }

  public void initializeResizingOfImageFrame(float a_offset, float a_sizeFromOffset, uint a_newSize, uint a_spatialSize, uint a_spectralSize, out int a_returnCode) {
    // Omits a_direction and otherwise matches the overload above.
    PostProcessingCSharpWrapperPINVOKE.HSIResampler_initializeResizingOfImageFrame__SWIG_1(swigCPtr, a_offset, a_sizeFromOffset, a_newSize, a_spatialSize, a_spectralSize, out a_returnCode);
  }

  public ConstBufferFloat resizeImageFrame(ConstBufferFloat a_image, out int a_returnCode) {
    // The resized frame is wrapped as owned, so disposing the returned ConstBufferFloat frees its
    // native memory; a_returnCode carries status alongside it.
    ConstBufferFloat ret = new ConstBufferFloat(PostProcessingCSharpWrapperPINVOKE.HSIResampler_resizeImageFrame(swigCPtr, ConstBufferFloat.getCPtr(a_image), out a_returnCode), true);
    if (PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public void initializeAlongTrackInterpolation(uint a_spatialSize, uint a_spectralSize, double a_saturatedValue, out int a_returnCode, InterpolationMethod_e a_interpolationMethod) {
    // a_saturatedValue is passed through unchanged, and as with frame resizing, status comes back
    // only through a_returnCode.
    PostProcessingCSharpWrapperPINVOKE.HSIResampler_initializeAlongTrackInterpolation__SWIG_0(swigCPtr, a_spatialSize, a_spectralSize, a_saturatedValue, out a_returnCode, (int)a_interpolationMethod);
  }

  public void initializeAlongTrackInterpolation(uint a_spatialSize, uint a_spectralSize, double a_saturatedValue, out int a_returnCode) {
    PostProcessingCSharpWrapperPINVOKE.HSIResampler_initializeAlongTrackInterpolation__SWIG_1(swigCPtr, a_spatialSize, a_spectralSize, a_saturatedValue, out a_returnCode);
  }

  public ConstBufferFloat doAlongTrackInterpolation(ConstBufferUnsignedShort a_image, ConstBufferDouble a_inputRowPositions, ConstBufferDouble a_targetRowPositions, uint a_frameSize, out int a_returnCode) {
    // Takes unsigned short frames; both row-position buffers go to native code as-is, and the
    // result is a new owned float buffer.
    ConstBufferFloat ret = new ConstBufferFloat(PostProcessingCSharpWrapperPINVOKE.HSIResampler_doAlongTrackInterpolation__SWIG_0(swigCPtr, ConstBufferUnsignedShort.getCPtr(a_image), ConstBufferDouble.getCPtr(a_inputRowPositions), ConstBufferDouble.getCPtr(a_targetRowPositions), a_frameSize, out a_returnCode), true);
    if (PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public ConstBufferFloat doAlongTrackInterpolation(ConstBufferFloat a_image, ConstBufferDouble a_inputRowPositions, ConstBufferDouble a_targetRowPositions, uint a_frameSize, out int a_returnCode) {
    // Float-input variant of the overload above; both return a new owned ConstBufferFloat.
    ConstBufferFloat ret = new ConstBufferFloat(PostProcessingCSharpWrapperPINVOKE.HSIResampler_doAlongTrackInterpolation__SWIG_1(swigCPtr, ConstBufferFloat.getCPtr(a_image), ConstBufferDouble.getCPtr(a_inputRowPositions), ConstBufferDouble.getCPtr(a_targetRowPositions), a_frameSize, out a_returnCode), true);
    if (PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public string getMessage(ReturnCode_e a_returnCode) {
    // Asks the native object for the text of a status code; a raw int from an out a_returnCode
    // must be cast to ReturnCode_e before it can be passed here.
    return PostProcessingCSharpWrapperPINVOKE.HSIResampler_getMessage(swigCPtr, (int)a_returnCode);
  }

}

}
