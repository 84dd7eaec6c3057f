/*
 * Exposes a native batch post-processing object through a handle, forwarding each call to
 * PostProcessingCSharpWrapperPINVOKE. The public constructor creates the native object and owns
 * it. Dispose, or the finalizer if Dispose is never called, deletes it at most once and then
 * zeroes the handle. Results come back as out int codes, ReturnCode_e values or wrapped result
 * objects.
 */
using System;
using System.Runtime.InteropServices;

namespace ppsdk {

  public class PostProcessInBatch : IDisposable {
    /// <summary>
    /// Pairs the native pointer with this wrapper so the wrapper stays reachable for the garbage
    /// collector while a native call is running.
    /// </summary>
    private HandleRef swigCPtr;
    /// <summary>
    /// True only when this wrapper must delete the native object; it is cleared before deletion so
    /// a repeated Dispose never deletes twice.
    /// </summary>
    protected bool swigCMemOwn;

    internal PostProcessInBatch(IntPtr cPtr, bool cMemoryOwn) {
      swigCMemOwn = cMemoryOwn;
      swigCPtr = new HandleRef(this, cPtr);
    }

    internal static HandleRef getCPtr(PostProcessInBatch obj) {
      // A null wrapper becomes a zero handle, so the native side receives a null pointer instead
      // of this method throwing.
      return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
    }

    ~PostProcessInBatch() {
      Dispose(false);
    }

    public void Dispose() {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
      // Serializes concurrent Dispose calls so the owned-flag check and the delete run as one
      // step.
      lock(this) {
        if (swigCPtr.Handle != IntPtr.Zero) {
          if (swigCMemOwn) {
            swigCMemOwn = false;
            PostProcessingCSharpWrapperPINVOKE.delete_PostProcessInBatch(swigCPtr);
          }
          // The handle is zeroed even when not owned, so any later call passes a null pointer
          // rather than a stale one.
          swigCPtr = new HandleRef(null, IntPtr.Zero);
        }
      }
    }

    public PostProcessInBatch() : this(PostProcessingCSharpWrapperPINVOKE.new_PostProcessInBatch(), true) {
    }

    public void setConfigFile(string a_configFile, out int a_returnCode) {
      PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_setConfigFile__SWIG_0(swigCPtr, a_configFile, out a_returnCode);
    }

    /// <summary>
    /// Unlike the other methods, this one re-throws in C# an exception that the native call left
    /// pending.
    /// </summary>
    public void addProcessingInputs(string a_imageId, ProcessingInputsLegacy_t a_processingInfo, out int a_returnCode) {
      PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_addProcessingInputs(swigCPtr, a_imageId, ProcessingInputsLegacy_t.getCPtr(a_processingInfo), out a_returnCode);
      if (PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw PostProcessingCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    }

    public void removeProcessingInputs(string a_imageId) {
      PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_removeProcessingInputs__SWIG_0(swigCPtr, a_imageId);
    }

    public void setToPixelCorrespondenceDLL(string a_calibFile, string a_profilerFile, string a_primaryImageFile) {
      PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_setToPixelCorrespondenceDLL__SWIG_0(swigCPtr, a_calibFile, a_profilerFile, a_primaryImageFile);
    }

    public ProcessedMergedImageInfo_t initializeAll(out int a_returnCode) {
      // The result is created with ownership true, so disposing the returned object frees its
      // native memory.
      ProcessedMergedImageInfo_t ret = new ProcessedMergedImageInfo_t(PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_initializeAll(swigCPtr, out a_returnCode), true);
      return ret;
    }

    public ReturnCode_e startProcessImages(string a_mergedFileName) {
      ReturnCode_e ret = (ReturnCode_e)PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_startProcessImages__SWIG_0(swigCPtr, a_mergedFileName);
      return ret;
    }

    public void abort() {
      PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_abort(swigCPtr);
    }

    public ReturnCode_e wait() {
      ReturnCode_e ret = (ReturnCode_e)PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_wait(swigCPtr);
      return ret;
    }

    public bool isRunning() {
      bool ret = PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_isRunning(swigCPtr);
      return ret;
    }

    public uint getProcessedFrameCount() {
      uint ret = PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_getProcessedFrameCount(swigCPtr);
      return ret;
    }

    public string getMessage(ReturnCode_e a_returnCode) {
      // The enum crosses to native code as its underlying int value.
      string ret = PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_getMessage(swigCPtr, (int)a_returnCode);
      return ret;
    }

    public static string getVersion() {
      string ret = PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_getVersion();
      return ret;
    }

    public static string getPixelCorrespondenceVersion() {
      string ret = PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_getPixelCorrespondenceVersion();
      return ret;
    }

    public void setPrintDebugInfo(bool a_flag) {
      PostProcessingCSharpWrapperPINVOKE.PostProcessInBatch_setPrintDebugInfo(swigCPtr, a_flag);
    }

  }

}
