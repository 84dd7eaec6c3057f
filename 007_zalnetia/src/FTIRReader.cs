/*
 * Opens a file through a native reader and exposes its contents: image count, spatial and spectral
 * sizes, a datacube id, a spectral calibration matrix, and per-image or full image data. open and
 * close report results as bools instead of throwing. Unlike FTIRCamera, all three buffer getters
 * wrap their result with ownership true, so disposing the buffer frees its native memory.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

public class FTIRReader : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal FTIRReader(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(FTIRReader obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(FTIRReader obj) {
    if (obj != null) {
      if (!obj.swigCMemOwn)
        throw new ApplicationException("Cannot release ownership as memory is not owned");
      HandleRef ptr = obj.swigCPtr;
      obj.swigCMemOwn = false;
      obj.Dispose();
      return ptr;
    } else {
      return new HandleRef(null, IntPtr.Zero);
    }
  }

  ~FTIRReader() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_FTIRReader(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public FTIRReader() : this(ZalneTiaCSharpWrapperPINVOKE.new_FTIRReader(), true) {
  }

  public bool open(string a_fileName, bool a_convertRadiance) {
    // This overload passes a_convertRadiance explicitly. The one-argument overload calls a
    // separate native entry and leaves that choice to the native side.
    bool ret = ZalneTiaCSharpWrapperPINVOKE.FTIRReader_open__SWIG_0(swigCPtr, a_fileName, a_convertRadiance);
    return ret;
  }

  public bool open(string a_fileName) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.FTIRReader_open__SWIG_1(swigCPtr, a_fileName);
    return ret;
  }

  public bool setExcludedSpectralRanges(double[] a_ranges, uint a_size) {
    // The array and a_size are forwarded as given; a_size is not compared with a_ranges.Length
    // here.
    bool ret = ZalneTiaCSharpWrapperPINVOKE.FTIRReader_setExcludedSpectralRanges(swigCPtr, a_ranges, a_size);
    return ret;
  }

  public bool close() {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.FTIRReader_close(swigCPtr);
    return ret;
  }

  public uint getImageCount() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.FTIRReader_getImageCount(swigCPtr);
    return ret;
  }

  public uint getSpatialSize() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.FTIRReader_getSpatialSize(swigCPtr);
    return ret;
  }

  public uint getSpectralSize() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.FTIRReader_getSpectralSize(swigCPtr);
    return ret;
  }

  public long getDatacubeId() {
    long ret = ZalneTiaCSharpWrapperPINVOKE.FTIRReader_getDatacubeId(swigCPtr);
    return ret;
  }

  public ConstBufferDouble getSpectralCalibrationMatrix() {
    ConstBufferDouble ret = new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.FTIRReader_getSpectralCalibrationMatrix(swigCPtr), true);
    return ret;
  }

  public ConstBufferFloat getImage(uint a_index) {
    // Each call builds a new owning wrapper, whose native memory is freed only by its Dispose or
    // finalizer.
    ConstBufferFloat ret = new ConstBufferFloat(ZalneTiaCSharpWrapperPINVOKE.FTIRReader_getImage(swigCPtr, a_index), true);
    return ret;
  }

  public ConstBufferFloat getFullImage() {
    ConstBufferFloat ret = new ConstBufferFloat(ZalneTiaCSharpWrapperPINVOKE.FTIRReader_getFullImage(swigCPtr), true);
    return ret;
  }

}

}
