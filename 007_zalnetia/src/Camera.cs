/*
 * Wraps one native camera object behind a handle and forwards each call to a static method of
 * ZalneTiaCSharpWrapperPINVOKE, passing the handle first and converting the native result into the
 * C# enum or wrapper type. Most calls report failure only through a returned ReturnCode or bool,
 * so callers must check results themselves. Values returned by reference go through ref
 * parameters. Disposal, explicit or by the finalizer, deletes the native camera only when this
 * wrapper owns it, and then clears the handle so later calls pass a null pointer.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Wrapper for one native camera. Cameras from CameraManager.getCameraByIndex are not owned, so
/// disposing them does not delete the camera.
/// </summary>
public class Camera : IDisposable {
  /// <summary>
  /// Pairs the native pointer with this wrapper, so the wrapper stays alive for as long as a native
  /// call that uses the pointer is running; it is replaced by a zero handle on disposal.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// When true, disposal deletes the native camera; it is cleared before the delete call, so the
  /// delete happens at most once.
  /// </summary>
  protected bool swigCMemOwn;

  /// <summary>
  /// Only assemblies that see internal members can build a wrapper; cMemoryOwn decides whether this
  /// wrapper deletes the native object.
  /// </summary>
  internal Camera(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// A null wrapper maps to a zero handle, so the native side receives a null pointer rather than
  /// C# raising a null reference exception.
  /// </summary>
  internal static HandleRef getCPtr(Camera obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Runs only if Dispose was never called; an owned native camera is then deleted on the finalizer
  /// thread.
  /// </summary>
  ~Camera() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    // The native camera is already released, so the finalizer would have nothing left to do.
    System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    // The lock and the zero-handle check make a second or concurrent Dispose a no-op.
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_Camera(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public string getId() {
    string ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getId(swigCPtr);
    return ret;
  }

  public string getSerialNumber() {
    string ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getSerialNumber(swigCPtr);
    return ret;
  }

  /// <summary>
  /// The cast accepts any native integer; a value with no named member still comes through as a
  /// numeric enum value.
  /// </summary>
  public ZalneTiaCamera.ZalneTiaModelId getModelId() {
    ZalneTiaCamera.ZalneTiaModelId ret = (ZalneTiaCamera.ZalneTiaModelId)ZalneTiaCSharpWrapperPINVOKE.Camera_getModelId(swigCPtr);
    return ret;
  }

  public uint getLensCount() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getLensCount(swigCPtr);
    return ret;
  }

  public string getLensNameFromId(uint a_lensId) {
    string ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getLensNameFromId(swigCPtr, a_lensId);
    return ret;
  }

  /// <summary>
  /// Failure is reported only through the returned code; nothing is thrown.
  /// </summary>
  public ReturnCode useLensId(uint a_lensId) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_useLensId(swigCPtr, a_lensId);
    return ret;
  }

  public string getLensName() {
    string ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getLensName(swigCPtr);
    return ret;
  }

  public uint getLensId() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getLensId(swigCPtr);
    return ret;
  }

  /// <summary>
  /// The native count is passed through as it is; this wrapper checks no index against it.
  /// </summary>
  public uint getLensSettingMismatchCount() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getLensSettingMismatchCount(swigCPtr);
    return ret;
  }

  public string getLensSettingMismatchByIndex(uint a_index) {
    string ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getLensSettingMismatchByIndex(swigCPtr, a_index);
    return ret;
  }

  public uint getLensSettingErrorCount() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getLensSettingErrorCount(swigCPtr);
    return ret;
  }

  public string getLensSettingErrorByIndex(uint a_index) {
    string ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getLensSettingErrorByIndex(swigCPtr, a_index);
    return ret;
  }

  public bool readyForInit() {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.Camera_readyForInit(swigCPtr);
    return ret;
  }

  /// <summary>
  /// Both buffer sizes go to the native init unchanged; any check on them happens on the native
  /// side.
  /// </summary>
  public ReturnCode init(uint a_bufferSize, uint a_bufferSizePreProcessing) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_init(swigCPtr, a_bufferSize, a_bufferSizePreProcessing);
    return ret;
  }

  public ReturnCode initAcquisition() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_initAcquisition(swigCPtr);
    return ret;
  }

  public ReturnCode preAcquisition() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_preAcquisition(swigCPtr);
    return ret;
  }

  public ReturnCode waitForPreAcquisitionComplete() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_waitForPreAcquisitionComplete(swigCPtr);
    return ret;
  }

  /// <summary>
  /// The timeout is given in milliseconds and passed unchanged; startAcquisitionNoWait takes no
  /// timeout.
  /// </summary>
  public ReturnCode startAcquisition(uint a_timeoutMs) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_startAcquisition(swigCPtr, a_timeoutMs);
    return ret;
  }

  public ReturnCode startAcquisitionNoWait() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_startAcquisitionNoWait(swigCPtr);
    return ret;
  }

  public ReturnCode stopAcquisition() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_stopAcquisition(swigCPtr);
    return ret;
  }

  public ReturnCode setEventOutputEnabled(bool a_enabled) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_setEventOutputEnabled(swigCPtr, a_enabled);
    return ret;
  }

  public AcquisitionStatus getAcquisitionStatus() {
    AcquisitionStatus ret = (AcquisitionStatus)ZalneTiaCSharpWrapperPINVOKE.Camera_getAcquisitionStatus(swigCPtr);
    return ret;
  }

  /// <summary>
  /// The setter's parameter name says microseconds, but this getter converts nothing and returns
  /// the native value as it is.
  /// </summary>
  public uint getIntegrationTime() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getIntegrationTime(swigCPtr);
    return ret;
  }

  public ReturnCode setIntegrationTime(uint a_integrationTimeUs) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_setIntegrationTime(swigCPtr, a_integrationTimeUs);
    return ret;
  }

  public uint getFramePeriod() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getFramePeriod(swigCPtr);
    return ret;
  }

  public ReturnCode setFramePeriod(uint a_framePeriodUs) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_setFramePeriod(swigCPtr, a_framePeriodUs);
    return ret;
  }

  public ushort getAverageFrames() {
    ushort ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getAverageFrames(swigCPtr);
    return ret;
  }

  public ReturnCode setAverageFrames(ushort a_frames) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_setAverageFrames(swigCPtr, a_frames);
    return ret;
  }

  /// <summary>
  /// The overload is picked by the type of the ref variable: a double variable calls the first
  /// native variant and a uint variable calls the second. The value comes back through the ref, and
  /// the bool result is the native return.
  /// </summary>
  public bool getParameter(string a_name, ref double a_value) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getParameter__SWIG_0(swigCPtr, a_name, ref a_value);
    return ret;
  }

  public bool getParameter(string a_name, ref uint a_value) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getParameter__SWIG_1(swigCPtr, a_name, ref a_value);
    return ret;
  }

  public uint getSpatialSize() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getSpatialSize(swigCPtr);
    return ret;
  }

  public uint getSpectralSize() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getSpectralSize(swigCPtr);
    return ret;
  }

  public uint getMaxSpatialSize() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getMaxSpatialSize(swigCPtr);
    return ret;
  }

  public uint getResampledSpatialSize() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getResampledSpatialSize(swigCPtr);
    return ret;
  }

  public uint getResampledSpectralSize() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getResampledSpectralSize(swigCPtr);
    return ret;
  }

  public bool getResamplingEnabled() {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getResamplingEnabled__SWIG_0(swigCPtr);
    return ret;
  }

  /// <summary>
  /// Fills both flags through the refs as well as returning the native bool, so one call reports
  /// both axes separately.
  /// </summary>
  public bool getResamplingEnabled(ref bool a_spectral, ref bool a_spatial) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getResamplingEnabled__SWIG_1(swigCPtr, ref a_spectral, ref a_spatial);
    return ret;
  }

  public bool getSpectralROISupport() {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getSpectralROISupport(swigCPtr);
    return ret;
  }

  /// <summary>
  /// The vector is created as owning its native memory, so the caller is responsible for disposing
  /// it.
  /// </summary>
  public IntVector getSpectralROI() {
    IntVector ret = new IntVector(ZalneTiaCSharpWrapperPINVOKE.Camera_getSpectralROI(swigCPtr), true);
    return ret;
  }

  /// <summary>
  /// Of the calls in this class, only this one checks for a pending native exception after the call
  /// and rethrows it in C#, so it can throw as well as return a code.
  /// </summary>
  public ReturnCode setSpectralROI(IntVector a_bands) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_setSpectralROI(swigCPtr, IntVector.getCPtr(a_bands));
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public ReturnCode getSpatialROI(ref uint a_offset, ref uint a_size) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_getSpatialROI(swigCPtr, ref a_offset, ref a_size);
    return ret;
  }

  public ReturnCode setSpatialROI(uint a_offset, uint a_size) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_setSpatialROI(swigCPtr, a_offset, a_size);
    return ret;
  }

  /// <summary>
  /// The buffer wrapper is created as not owning its native memory, so disposing it frees nothing;
  /// the same holds for the other matrix, model, bad-pixel and header buffers below.
  /// </summary>
  public ConstBufferDouble getSpectralCalibrationMatrix() {
    ConstBufferDouble ret = new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.Camera_getSpectralCalibrationMatrix(swigCPtr), false);
    return ret;
  }

  public ConstBufferDouble getFullSpectralCalibrationMatrix() {
    ConstBufferDouble ret = new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.Camera_getFullSpectralCalibrationMatrix(swigCPtr), false);
    return ret;
  }

  public ConstBufferDouble getREMatrix() {
    ConstBufferDouble ret = new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.Camera_getREMatrix(swigCPtr), false);
    return ret;
  }

  public ConstBufferDouble getTemperatureCompensationModel() {
    ConstBufferDouble ret = new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.Camera_getTemperatureCompensationModel(swigCPtr), false);
    return ret;
  }

  /// <summary>
  /// Returned as ushort, so the largest value it can report is 65535.
  /// </summary>
  public ushort getMaxPixelValue() {
    ushort ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getMaxPixelValue(swigCPtr);
    return ret;
  }

  public ConstBufferInt getBadPixels() {
    ConstBufferInt ret = new ConstBufferInt(ZalneTiaCSharpWrapperPINVOKE.Camera_getBadPixels(swigCPtr), false);
    return ret;
  }

  /// <summary>
  /// Unlike the buffers above, this result owns its native memory.
  /// </summary>
  public rgb_bands_t getDefaultBands() {
    rgb_bands_t ret = new rgb_bands_t(ZalneTiaCSharpWrapperPINVOKE.Camera_getDefaultBands(swigCPtr), true);
    return ret;
  }

  public bool getBinningSupported() {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getBinningSupported(swigCPtr);
    return ret;
  }

  public uint getSpectralBinning() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getSpectralBinning(swigCPtr);
    return ret;
  }

  public uint getSpatialBinning() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getSpatialBinning(swigCPtr);
    return ret;
  }

  public ReturnCode updateBinaryHeader() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_updateBinaryHeader(swigCPtr);
    return ret;
  }

  public ConstBufferUnsignedChar getRawBinaryHeader() {
    ConstBufferUnsignedChar ret = new ConstBufferUnsignedChar(ZalneTiaCSharpWrapperPINVOKE.Camera_getRawBinaryHeader(swigCPtr), false);
    return ret;
  }

  /// <summary>
  /// The temperature arrives through the ref; a failed call is seen only in the returned code.
  /// </summary>
  public ReturnCode getSensorTemperature(ref double a_temperature) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_getSensorTemperature(swigCPtr, ref a_temperature);
    return ret;
  }

  public ReturnCode getLensWorkingDistance(ref double a_cm) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_getLensWorkingDistance(swigCPtr, ref a_cm);
    return ret;
  }

  public ReturnCode getLensFieldOfView(ref double a_radians) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_getLensFieldOfView(swigCPtr, ref a_radians);
    return ret;
  }

  public bool getUseExternalTrigger() {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.Camera_getUseExternalTrigger(swigCPtr);
    return ret;
  }

  public ReturnCode setUseExternalTrigger(bool a_enabled) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_setUseExternalTrigger(swigCPtr, a_enabled);
    return ret;
  }

  public ShutterStatus getShutterStatus() {
    ShutterStatus ret = (ShutterStatus)ZalneTiaCSharpWrapperPINVOKE.Camera_getShutterStatus(swigCPtr);
    return ret;
  }

  public ReturnCode openShutter() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_openShutter(swigCPtr);
    return ret;
  }

  public ReturnCode closeShutter() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_closeShutter(swigCPtr);
    return ret;
  }

  /// <summary>
  /// The option enum is passed to native code as an int. A zero native pointer comes back as null,
  /// so callers must check for null before using the result. A returned ImageLine does not own its
  /// memory.
  /// </summary>
  public ImageLine getNextImage(ImageOptions a_option, int a_timeoutMs) {
    IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.Camera_getNextImage(swigCPtr, (int)a_option, a_timeoutMs);
    ImageLine ret = (cPtr == IntPtr.Zero) ? null : new ImageLine(cPtr, false);
    return ret;
  }

  public ReturnCode releaseImage() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_releaseImage(swigCPtr);
    return ret;
  }

  /// <summary>
  /// The stage is passed by its native pointer through Stage.getCPtr.
  /// </summary>
  public ReturnCode setIncludeStageMetadata(Stage a_stage) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Camera_setIncludeStageMetadata(swigCPtr, Stage.getCPtr(a_stage));
    return ret;
  }
}

}
