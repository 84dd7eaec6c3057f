/*
 * Wraps a native header object built from a raw byte block. It exposes getters and setters for
 * calibration matrices, start and end backgrounds, bad pixels, sizes, timing, temperatures and
 * string key/value properties. Each member forwards to a P/Invoke call on swigCPtr, so a disposed
 * instance passes a zero handle. Setters come in two forms: one takes a buffer wrapper and
 * rethrows any exception recorded during the call, and the other takes a value by reference plus a
 * count.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

public class BinaryHeader : IDisposable {
  /// <summary>
  /// The HandleRef references this wrapper, so it stays reachable while a native call uses the
  /// pointer. It is zeroed after disposal.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True while this wrapper must delete the native object. Dispose and swigRelease clear it, so
  /// deletion happens at most once.
  /// </summary>
  protected bool swigCMemOwn;

  internal BinaryHeader(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Lets other wrappers pass a header to native calls. Null maps to a zero handle rather than
  /// throwing.
  /// </summary>
  internal static HandleRef getCPtr(BinaryHeader obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Transfers ownership out. The flag is cleared before Dispose, so the native object survives and
  /// only the handle is zeroed, and then the saved handle is returned. It throws
  /// ApplicationException when this wrapper does not own the memory.
  /// </summary>
  internal static HandleRef swigRelease(BinaryHeader obj) {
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

  ~BinaryHeader() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Runs under a lock on this instance, so Dispose and the finalizer delete the native object at
  /// most once. A false disposing argument changes nothing, since the body never reads it.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_BinaryHeader(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// The byte array and a_size go to the native constructor as given, and the resulting wrapper
  /// owns the native object.
  /// </summary>
  public BinaryHeader(byte[] a_rawHeader, uint a_size) : this(ZalneTiaCSharpWrapperPINVOKE.new_BinaryHeader(a_rawHeader, a_size), true) {
  }

  public ConstBufferUnsignedChar getRawBinaryHeader() {
    // The second argument is true, so the returned wrapper is flagged as owner of what the native
    // getter returns. The AverageFTIRtoMatrix getters pass false instead.
    return new ConstBufferUnsignedChar(ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getRawBinaryHeader(swigCPtr), true);
  }

  public bool setCalibrationMatrix(calib_matrix_e a_matrix, ConstBufferDouble a_buffer) {
    // The enum value is passed as its int value.
    bool ret = ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_setCalibrationMatrix__SWIG_0(swigCPtr, (int)a_matrix, ConstBufferDouble.getCPtr(a_buffer));
    // If an exception was recorded while the native call ran, it is rethrown here instead of
    // returning ret.
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public ConstBufferDouble getCalibrationMatrix(calib_matrix_e a_matrix) {
    return new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getCalibrationMatrix(swigCPtr, (int)a_matrix), true);
  }

  public bool setCalibrationMatrixAvailable(calib_matrix_e a_matrix, bool a_available) {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_setCalibrationMatrixAvailable(swigCPtr, (int)a_matrix, a_available);
  }

  public bool getCalibrationMatrixAvailable(calib_matrix_e a_matrix) {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getCalibrationMatrixAvailable(swigCPtr, (int)a_matrix);
  }

  public bool setBackgroundAtStart(ConstBufferDouble a_buffer) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_setBackgroundAtStart__SWIG_0(swigCPtr, ConstBufferDouble.getCPtr(a_buffer));
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public ConstBufferDouble getBackgroundAtStart() {
    return new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getBackgroundAtStart(swigCPtr), true);
  }

  public bool setBackgroundAtEnd(ConstBufferDouble a_buffer) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_setBackgroundAtEnd__SWIG_0(swigCPtr, ConstBufferDouble.getCPtr(a_buffer));
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public ConstBufferDouble getBackgroundAtEnd() {
    return new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getBackgroundAtEnd(swigCPtr), true);
  }

  public bool setBadPixels(ConstBufferInt a_buffer) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_setBadPixels__SWIG_0(swigCPtr, ConstBufferInt.getCPtr(a_buffer));
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public ConstBufferInt getBadPixels() {
    return new ConstBufferInt(ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getBadPixels(swigCPtr), true);
  }

  public bool setSpatialSize(uint a_spatialSize) {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_setSpatialSize(swigCPtr, a_spatialSize);
  }

  public uint getSpatialSize() {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getSpatialSize(swigCPtr);
  }

  public bool setSpectralSize(uint a_spectralSize) {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_setSpectralSize(swigCPtr, a_spectralSize);
  }

  public uint getSpectralSize() {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getSpectralSize(swigCPtr);
  }

  public uint getResampledSpatialSize() {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getResampledSpatialSize(swigCPtr);
  }

  public uint getResampledSpectralSize() {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getResampledSpectralSize(swigCPtr);
  }

  public uint getIntegrationTime() {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getIntegrationTime(swigCPtr);
  }

  public uint getFramePeriod() {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getFramePeriod(swigCPtr);
  }

  public calibration_parameters_t getCalibrationParameters() {
    return new calibration_parameters_t(ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getCalibrationParameters(swigCPtr), true);
  }

  public double getCalibrationTemperature() {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getCalibrationTemperature(swigCPtr);
  }

  public double getTemperatureAtStart() {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getTemperatureAtStart(swigCPtr);
  }

  public double getTemperatureAtEnd() {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getTemperatureAtEnd(swigCPtr);
  }

  public uint getFramesSkippedAtStart() {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getFramesSkippedAtStart(swigCPtr);
  }

  public uint getFramesSkippedAtEnd() {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getFramesSkippedAtEnd(swigCPtr);
  }

  /// <summary>
  /// The native side reports through a_ok. The overload below has no such flag.
  /// </summary>
  public string getPropertyValue(string a_key, ref bool a_ok) {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getPropertyValue__SWIG_0(swigCPtr, a_key, ref a_ok);
  }

  public string getPropertyValue(string a_key) {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getPropertyValue__SWIG_1(swigCPtr, a_key);
  }

  public bool setPropertyValue(string a_key, string a_value) {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_setPropertyValue(swigCPtr, a_key, a_value);
  }

  public uint getPropertyCount() {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getPropertyCount(swigCPtr);
  }

  public string getPropertyNameByIndex(uint a_index) {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getPropertyNameByIndex(swigCPtr, a_index);
  }

  /// <summary>
  /// Wraps the native string vector as an opaque type with the ownership flag set to true.
  /// </summary>
  public SWIGTYPE_p_std__vectorT_std__string_t getPropertyList() {
    return new SWIGTYPE_p_std__vectorT_std__string_t(ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_getPropertyList(swigCPtr), true);
  }

  /// <summary>
  /// By-reference-plus-count form of setCalibrationMatrix. Unlike the buffer-wrapper overload, no
  /// recorded exception is checked after the call.
  /// </summary>
  public bool setCalibrationMatrix(calib_matrix_e a_matrix, ref double a_buffer, uint a_size) {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_setCalibrationMatrix__SWIG_1(swigCPtr, (int)a_matrix, ref a_buffer, a_size);
  }

  /// <summary>
  /// Same by-reference-plus-count pattern, for int values.
  /// </summary>
  public bool setBadPixels(ref int a_buffer, uint a_size) {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_setBadPixels__SWIG_1(swigCPtr, ref a_buffer, a_size);
  }

  /// <summary>
  /// By-reference-plus-count overloads for both background setters. No recorded exception check
  /// follows either call.
  /// </summary>
  public bool setBackgroundAtStart(ref double a_buffer, uint a_size) {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_setBackgroundAtStart__SWIG_1(swigCPtr, ref a_buffer, a_size);
  }

  public bool setBackgroundAtEnd(ref double a_buffer, uint a_size) {
    return ZalneTiaCSharpWrapperPINVOKE.BinaryHeader_setBackgroundAtEnd__SWIG_1(swigCPtr, ref a_buffer, a_size);
  }

}

}
