/*
 * Wraps a native reflectance converter behind a handle and forwards each call to the P/Invoke
 * layer. The public constructor creates the native object and marks it as owned, and Dispose or
 * the finalizer deletes it once and then zeroes the handle. Spectral calibration, high- and
 * low-reflectivity measurements and correction maps are passed in through setters that return
 * bool. convertRadianceToReflectance returns a buffer wrapper that does not own its native memory.
 */
using System;
using System.Runtime.InteropServices;

namespace zalnetia {

  public class FTIRReflectanceConverter : IDisposable {
    /// <summary>
    /// HandleRef keeps this wrapper reachable for the length of each native call, so the finalizer
    /// cannot delete the object partway through a call.
    /// </summary>
    private HandleRef swigCPtr;
    /// <summary>
    /// True while this wrapper is responsible for deleting the native object; it is cleared before
    /// deletion so the delete runs at most once.
    /// </summary>
    protected bool swigCMemOwn;

    internal FTIRReflectanceConverter(IntPtr cPtr, bool cMemoryOwn) {
      swigCMemOwn = cMemoryOwn;
      swigCPtr = new HandleRef(this, cPtr);
    }

    internal static HandleRef getCPtr(FTIRReflectanceConverter obj) {
      // A null wrapper maps to a zero handle instead of throwing, so null reaches the native side
      // as a null pointer.
      return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
    }

    internal static HandleRef swigRelease(FTIRReflectanceConverter obj) {
      if (obj != null) {
        // Only an owning wrapper can pass its pointer on; a non-owned pointer cannot be given
        // away.
        if (!obj.swigCMemOwn)
          throw new ApplicationException("Cannot release ownership as memory is not owned");
        HandleRef ptr = obj.swigCPtr;
        // Ownership is cleared first, so the Dispose that follows only forgets the handle without
        // deleting; the returned pointer stays valid for its new owner.
        obj.swigCMemOwn = false;
        obj.Dispose();
        return ptr;
      } else {
        return new HandleRef(null, IntPtr.Zero);
      }
    }

    ~FTIRReflectanceConverter() {
      Dispose(false);
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
      // The lock stops Dispose and the finalizer from running the delete at the same time. A
      // second call finds the handle zero and does nothing.
      lock(this) {
        if (swigCPtr.Handle != IntPtr.Zero) {
          if (swigCMemOwn) {
            swigCMemOwn = false;
            ZalneTiaCSharpWrapperPINVOKE.delete_FTIRReflectanceConverter(swigCPtr);
          }
          swigCPtr = new HandleRef(null, IntPtr.Zero);
        }
      }
    }

    public FTIRReflectanceConverter() : this(ZalneTiaCSharpWrapperPINVOKE.new_FTIRReflectanceConverter(), true) {
    }

    public bool setSpectralCalibration(ConstBufferDouble a_spectralCalibration) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FTIRReflectanceConverter_setSpectralCalibration(swigCPtr, ConstBufferDouble.getCPtr(a_spectralCalibration));
      // Errors from the native side are held as a pending exception, which is rethrown here once
      // the call returns.
      if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
      return ret;
    }

    public bool setHighReflectivityMeasurement(ConstBufferFloat a_measurement) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FTIRReflectanceConverter_setHighReflectivityMeasurement(swigCPtr, ConstBufferFloat.getCPtr(a_measurement));
      if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
      return ret;
    }

    public bool setLowReflectivityMeasurement(ConstBufferFloat a_measurement) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FTIRReflectanceConverter_setLowReflectivityMeasurement(swigCPtr, ConstBufferFloat.getCPtr(a_measurement));
      if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
      return ret;
    }

    public bool setHighReflectivityCorrectionMap(string a_fileName) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FTIRReflectanceConverter_setHighReflectivityCorrectionMap(swigCPtr, a_fileName);
      return ret;
    }

    public bool setLowReflectivityCorrectionMap(string a_fileName) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FTIRReflectanceConverter_setLowReflectivityCorrectionMap(swigCPtr, a_fileName);
      return ret;
    }

    public ConstBufferFloat convertRadianceToReflectance(ConstBufferFloat a_measurement) {
      // Passing false means disposing the returned buffer never frees the native memory it points
      // to.
      ConstBufferFloat ret = new ConstBufferFloat(ZalneTiaCSharpWrapperPINVOKE.FTIRReflectanceConverter_convertRadianceToReflectance(swigCPtr, ConstBufferFloat.getCPtr(a_measurement)), false);
      if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
      return ret;
    }

  }

}
