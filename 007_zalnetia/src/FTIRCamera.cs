/*
 * Drives one native camera through P/Invoke. Calibration, measurement, recording and preview are
 * each started and stopped by a pair of calls, and settings are written by a setter and read back
 * by a getter with a ref argument. Most calls return a ReturnCode cast from the native integer
 * instead of throwing; only lessThan and equals check for a recorded native exception. Buffers for
 * spectral calibration and preview are wrapped without ownership. Instances may also be borrowed
 * wrappers handed out by FTIRCameraManager, in which case Dispose never deletes the camera.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

public class FTIRCamera : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal FTIRCamera(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(FTIRCamera obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  internal static HandleRef swigRelease(FTIRCamera obj) {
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

  ~FTIRCamera() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Deletes the native camera only for wrappers that own it; borrowed wrappers just drop the
  /// handle.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_FTIRCamera(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// a_rhs goes through getCPtr, so null reaches the native side as a zero pointer. Anything the
  /// native comparison records is rethrown here.
  /// </summary>
  public bool lessThan(FTIRCamera a_rhs) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_lessThan(swigCPtr, FTIRCamera.getCPtr(a_rhs));
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public bool equals(FTIRCamera a_rhs) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_equals(swigCPtr, FTIRCamera.getCPtr(a_rhs));
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public ReturnCode startCalibration() {
    // The enum cast is unchecked: any native integer becomes a ReturnCode, whether or not it is
    // listed in the enum.
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_startCalibration(swigCPtr);
    return ret;
  }

  public ReturnCode stopCalibration() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_stopCalibration(swigCPtr);
    return ret;
  }

  public CalibrationStatus getCalibrationStatus() {
    CalibrationStatus ret = (CalibrationStatus)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getCalibrationStatus(swigCPtr);
    return ret;
  }

  public ReturnCode setPrefix(string a_prefix) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_setPrefix(swigCPtr, a_prefix);
    return ret;
  }

  public string getPrefix() {
    string ret = ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getPrefix(swigCPtr);
    return ret;
  }

  public ReturnCode startMeasurement() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_startMeasurement(swigCPtr);
    return ret;
  }

  public ReturnCode stopMeasurement() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_stopMeasurement(swigCPtr);
    return ret;
  }

  public ReturnCode startRecording() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_startRecording(swigCPtr);
    return ret;
  }

  public ReturnCode stopRecording() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_stopRecording(swigCPtr);
    return ret;
  }

  public ReturnCode setIntegrationTime(double a_integrationTimeUs) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_setIntegrationTime(swigCPtr, a_integrationTimeUs);
    return ret;
  }

  /// <summary>
  /// The reading lands in a_integrationTimeUs, and the return value carries only the status. The
  /// argument keeps whatever the native call left in it, so read it together with that status.
  /// </summary>
  public ReturnCode getIntegrationTime(ref double a_integrationTimeUs) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getIntegrationTime(swigCPtr, ref a_integrationTimeUs);
    return ret;
  }

  public ReturnCode setUseAutomaticIntegrationTime(bool a_enabled) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_setUseAutomaticIntegrationTime(swigCPtr, a_enabled);
    return ret;
  }

  public ReturnCode getUseAutomaticIntegrationTime(ref bool a_enabled) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getUseAutomaticIntegrationTime(swigCPtr, ref a_enabled);
    return ret;
  }

  public ReturnCode setSpectralResolution(double a_cm) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_setSpectralResolution(swigCPtr, a_cm);
    return ret;
  }

  public ReturnCode getSpectralResolution(ref double a_cm) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getSpectralResolution(swigCPtr, ref a_cm);
    return ret;
  }

  public ReturnCode getTemperature(ref double a_temperature) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getTemperature(swigCPtr, ref a_temperature);
    return ret;
  }

  public ReturnCode getInstrumentTemperature(ref double a_temperature) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getInstrumentTemperature(swigCPtr, ref a_temperature);
    return ret;
  }

  public ConstBufferDouble getFullSpectralCalibration() {
    // Wrapped with ownership false, so disposing the ConstBufferDouble never frees the native
    // buffer.
    ConstBufferDouble ret = new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getFullSpectralCalibration(swigCPtr), false);
    return ret;
  }

  public ReturnCode startPreview() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_startPreview(swigCPtr);
    return ret;
  }

  public ReturnCode stopPreview() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_stopPreview(swigCPtr);
    return ret;
  }

  public ConstBufferUnsignedChar getPreview() {
    // Wrapped without ownership, like the spectral calibration. The image size comes from the
    // separate getPreviewWidth and getPreviewHeight calls.
    ConstBufferUnsignedChar ret = new ConstBufferUnsignedChar(ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getPreview(swigCPtr), false);
    return ret;
  }

  public uint getPreviewWidth() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getPreviewWidth(swigCPtr);
    return ret;
  }

  public uint getPreviewHeight() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getPreviewHeight(swigCPtr);
    return ret;
  }

  public ReturnCode setDistanceSetpoint(double a_cm) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_setDistanceSetpoint(swigCPtr, a_cm);
    return ret;
  }

  public ReturnCode getDistanceSetpoint(ref double a_cm) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getDistanceSetpoint(swigCPtr, ref a_cm);
    return ret;
  }

  public ReturnCode setKeepDistanceSetpoint(bool a_keepDistanceSetpoint) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_setKeepDistanceSetpoint(swigCPtr, a_keepDistanceSetpoint);
    return ret;
  }

  public ReturnCode getKeepDistanceSetpoint(ref bool a_keepDistanceSetpoint) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getKeepDistanceSetpoint(swigCPtr, ref a_keepDistanceSetpoint);
    return ret;
  }

  public State getState() {
    // Cast like ReturnCode, without a range check.
    State ret = (State)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getState(swigCPtr);
    return ret;
  }

  public string getId() {
    string ret = ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getId(swigCPtr);
    return ret;
  }

  public ReturnCode clearDatacubes() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_clearDatacubes(swigCPtr);
    return ret;
  }

  public uint getDatacubeCount() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getDatacubeCount(swigCPtr);
    return ret;
  }

  public string getDatacube(uint a_index) {
    // a_index is forwarded unchanged, with no range check on this side.
    string ret = ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getDatacube(swigCPtr, a_index);
    return ret;
  }

  public SWIGTYPE_p_std__vectorT_std__string_t getDatacubes() {
    // The wrapper gets true as its ownership argument, unlike the borrowed buffers above.
    SWIGTYPE_p_std__vectorT_std__string_t ret = new SWIGTYPE_p_std__vectorT_std__string_t(ZalneTiaCSharpWrapperPINVOKE.FTIRCamera_getDatacubes(swigCPtr), true);
    return ret;
  }

}

}
