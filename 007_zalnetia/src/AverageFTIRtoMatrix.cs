/*
 * Wraps a native averaging object, letting callers add files, clear them, compute an average and
 * read back a spectral calibration matrix and an average matrix through P/Invoke calls on
 * swigCPtr. The public constructor creates the native object and owns it, so Dispose or the
 * finalizer deletes it.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

public class AverageFTIRtoMatrix : IDisposable {
  /// <summary>
  /// Native handle. It is reset to zero after disposal, so later Dispose calls do nothing and later
  /// method calls pass a zero handle.
  /// </summary>
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal AverageFTIRtoMatrix(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(AverageFTIRtoMatrix obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Hands ownership to the caller. The flag is cleared before Dispose, so Dispose only zeroes the
  /// handle without deleting, and the saved handle is returned. It throws if this wrapper does not
  /// own the memory, and null yields a zero handle.
  /// </summary>
  internal static HandleRef swigRelease(AverageFTIRtoMatrix obj) {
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

  ~AverageFTIRtoMatrix() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_AverageFTIRtoMatrix(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public AverageFTIRtoMatrix() : this(ZalneTiaCSharpWrapperPINVOKE.new_AverageFTIRtoMatrix(), true) {
  }

  public bool addFile(string a_fileName) {
    return ZalneTiaCSharpWrapperPINVOKE.AverageFTIRtoMatrix_addFile(swigCPtr, a_fileName);
  }

  public bool clear() {
    return ZalneTiaCSharpWrapperPINVOKE.AverageFTIRtoMatrix_clear(swigCPtr);
  }

  public bool calculateAverage() {
    return ZalneTiaCSharpWrapperPINVOKE.AverageFTIRtoMatrix_calculateAverage(swigCPtr);
  }

  public ConstBufferDouble getSpectralCalibrationMatrix() {
    // Passes false as the second argument, unlike the BinaryHeader getters, which pass true.
    return new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.AverageFTIRtoMatrix_getSpectralCalibrationMatrix(swigCPtr), false);
  }

  public ConstBufferFloat getAverageMatrix() {
    return new ConstBufferFloat(ZalneTiaCSharpWrapperPINVOKE.AverageFTIRtoMatrix_getAverageMatrix(swigCPtr), false);
  }

}

}
