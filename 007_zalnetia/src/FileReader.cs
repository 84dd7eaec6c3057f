/*
 * Reads a file through a native reader object. It gives access to images as unsigned-short or
 * float buffers, the raw header, named properties and matrices, calibration data, backgrounds, bad
 * pixels, sizes, timing and temperatures. Each method passes the handle to the P/Invoke layer and
 * either returns the primitive result or wraps the returned pointer. Buffer and struct results are
 * wrapped as owners, so disposing them frees their native memory. Keys are listed by a count
 * method paired with a ByIndex name method. The reader itself is created as owner and deleted once
 * on Dispose or finalization.
 */
using System;
using System.Runtime.InteropServices;

namespace zalnetia {

  public class FileReader : IDisposable {
    /// <summary>
    /// Handle to the native reader, held in a HandleRef so this wrapper stays reachable during each
    /// native call.
    /// </summary>
    private HandleRef swigCPtr;
    /// <summary>
    /// True when Dispose must delete the native reader; it is cleared before the delete so the
    /// delete runs at most once.
    /// </summary>
    protected bool swigCMemOwn;

    internal FileReader(IntPtr cPtr, bool cMemoryOwn) {
      swigCMemOwn = cMemoryOwn;
      swigCPtr = new HandleRef(this, cPtr);
    }

    internal static HandleRef getCPtr(FileReader obj) {
      // A null reader maps to a zero handle. FileWriter.writeHeader relies on this when it is
      // given a reader.
      return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
    }

    internal static HandleRef swigRelease(FileReader obj) {
      if (obj != null) {
        if (!obj.swigCMemOwn)
          throw new ApplicationException("Cannot release ownership as memory is not owned");
        HandleRef ptr = obj.swigCPtr;
        // Clearing ownership before Dispose means the native reader is not deleted, and its
        // pointer goes back to the caller.
        obj.swigCMemOwn = false;
        obj.Dispose();
        return ptr;
      } else {
        return new HandleRef(null, IntPtr.Zero);
      }
    }

    ~FileReader() {
      Dispose(false);
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
      // Under the lock, a reader that is already disposed or released has a zero handle and is
      // skipped.
      lock(this) {
        if (swigCPtr.Handle != IntPtr.Zero) {
          if (swigCMemOwn) {
            swigCMemOwn = false;
            ZalneTiaCSharpWrapperPINVOKE.delete_FileReader(swigCPtr);
          }
          swigCPtr = new HandleRef(null, IntPtr.Zero);
        }
      }
    }

    /// <summary>
    /// Creates the native reader and owns it, so Dispose deletes it.
    /// </summary>
    public FileReader() : this(ZalneTiaCSharpWrapperPINVOKE.new_FileReader(), true) {
    }

    /// <summary>
    /// Success or failure comes back only through the bool; no pending-exception check follows.
    /// </summary>
    public bool open(string a_fileName) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_open(swigCPtr, a_fileName);
      return ret;
    }

    public bool close() {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_close(swigCPtr);
      return ret;
    }

    public uint getImageCount() {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getImageCount(swigCPtr);
      return ret;
    }

    public ConstBufferUnsignedShort getImage(uint a_index) {
      // Each call creates a new owning wrapper around whatever pointer comes back, so every
      // returned buffer frees native memory when disposed.
      ConstBufferUnsignedShort ret = new ConstBufferUnsignedShort(ZalneTiaCSharpWrapperPINVOKE.FileReader_getImage(swigCPtr, a_index), true);
      return ret;
    }

    public ConstBufferFloat getFloatImage(uint a_index) {
      // Float counterpart of getImage, also wrapped as owner.
      ConstBufferFloat ret = new ConstBufferFloat(ZalneTiaCSharpWrapperPINVOKE.FileReader_getFloatImage(swigCPtr, a_index), true);
      return ret;
    }

    public uint getImageOffsetInBytes() {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getImageOffsetInBytes(swigCPtr);
      return ret;
    }

    public ConstBufferUnsignedChar getRawBinaryHeader() {
      // The raw header bytes come back as an owning buffer, the same way as the images.
      ConstBufferUnsignedChar ret = new ConstBufferUnsignedChar(ZalneTiaCSharpWrapperPINVOKE.FileReader_getRawBinaryHeader(swigCPtr), true);
      return ret;
    }

    /// <summary>
    /// a_ok is passed by reference, so the native call can write a status back into the caller's
    /// variable. The overload below gives no such status.
    /// </summary>
    public string getPropertyValue(string a_key, ref bool a_ok) {
      string ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getPropertyValue__SWIG_0(swigCPtr, a_key, ref a_ok);
      return ret;
    }

    public string getPropertyValue(string a_key) {
      string ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getPropertyValue__SWIG_1(swigCPtr, a_key);
      return ret;
    }

    public ConstBufferDouble getCalibrationMatrix(calib_matrix_e a_matrix) {
      // The enum is passed to the native side as its underlying int value. The result buffer is
      // wrapped as owner.
      ConstBufferDouble ret = new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.FileReader_getCalibrationMatrix(swigCPtr, (int)a_matrix), true);
      return ret;
    }

    /// <summary>
    /// Takes the same int-cast enum as getCalibrationMatrix and reports through a bool instead of a
    /// buffer.
    /// </summary>
    public bool getCalibrationMatrixAvailable(calib_matrix_e a_matrix) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getCalibrationMatrixAvailable(swigCPtr, (int)a_matrix);
      return ret;
    }

    public ConstBufferDouble getBackgroundAtStart() {
      // Start and end backgrounds each come back as a separate owning double buffer.
      ConstBufferDouble ret = new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.FileReader_getBackgroundAtStart(swigCPtr), true);
      return ret;
    }

    public ConstBufferDouble getBackgroundAtEnd() {
      ConstBufferDouble ret = new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.FileReader_getBackgroundAtEnd(swigCPtr), true);
      return ret;
    }

    public ConstBufferInt getBadPixels() {
      // Bad pixels come back as an owning int buffer.
      ConstBufferInt ret = new ConstBufferInt(ZalneTiaCSharpWrapperPINVOKE.FileReader_getBadPixels(swigCPtr), true);
      return ret;
    }

    public uint getSpatialSize() {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getSpatialSize(swigCPtr);
      return ret;
    }

    public uint getSpectralSize() {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getSpectralSize(swigCPtr);
      return ret;
    }

    public uint getResampledSpatialSize() {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getResampledSpatialSize(swigCPtr);
      return ret;
    }

    public uint getResampledSpectralSize() {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getResampledSpectralSize(swigCPtr);
      return ret;
    }

    public uint getIntegrationTime() {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getIntegrationTime(swigCPtr);
      return ret;
    }

    public uint getFramePeriod() {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getFramePeriod(swigCPtr);
      return ret;
    }

    public calibration_parameters_t getCalibrationParameters() {
      // Struct results are wrapped as owners too, so disposing them frees the native struct.
      calibration_parameters_t ret = new calibration_parameters_t(ZalneTiaCSharpWrapperPINVOKE.FileReader_getCalibrationParameters(swigCPtr), true);
      return ret;
    }

    public rgb_bands_t getDefaultBands() {
      rgb_bands_t ret = new rgb_bands_t(ZalneTiaCSharpWrapperPINVOKE.FileReader_getDefaultBands(swigCPtr), true);
      return ret;
    }

    public double getCalibrationTemperature() {
      double ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getCalibrationTemperature(swigCPtr);
      return ret;
    }

    public double getTemperatureAtStart() {
      double ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getTemperatureAtStart(swigCPtr);
      return ret;
    }

    public double getTemperatureAtEnd() {
      double ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getTemperatureAtEnd(swigCPtr);
      return ret;
    }

    public uint getFramesSkippedAtStart() {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getFramesSkippedAtStart(swigCPtr);
      return ret;
    }

    public uint getFramesSkippedAtEnd() {
      uint ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getFramesSkippedAtEnd(swigCPtr);
      return ret;
    }

    /// <summary>
    /// a_valid is passed by reference so the native side can flag whether the returned value
    /// applies. The overload without it returns only the float.
    /// </summary>
    public float getDataIgnoreValue(ref bool a_valid) {
      float ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getDataIgnoreValue__SWIG_0(swigCPtr, ref a_valid);
      return ret;
    }

    public float getDataIgnoreValue() {
      float ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getDataIgnoreValue__SWIG_1(swigCPtr);
      return ret;
    }

    /// <summary>
    /// Uses ulong both for the count and for the index taken by getPropertyKeyNameByIndex.
    /// </summary>
    public ulong getPropertyKeyCount() {
      ulong ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getPropertyKeyCount(swigCPtr);
      return ret;
    }

    public string getPropertyKeyNameByIndex(ulong a_index) {
      string ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getPropertyKeyNameByIndex(swigCPtr, a_index);
      return ret;
    }

    /// <summary>
    /// Pairs with getDoubleMatrixKeyNameByIndex. The names it returns can serve as keys for
    /// getDoubleMatrix.
    /// </summary>
    public ulong getDoubleMatrixCount() {
      ulong ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getDoubleMatrixCount(swigCPtr);
      return ret;
    }

    public string getDoubleMatrixKeyNameByIndex(ulong a_index) {
      string ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getDoubleMatrixKeyNameByIndex(swigCPtr, a_index);
      return ret;
    }

    public ulong getIntMatrixCount() {
      ulong ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getIntMatrixCount(swigCPtr);
      return ret;
    }

    public string getIntMatrixKeyNameByIndex(ulong a_index) {
      string ret = ZalneTiaCSharpWrapperPINVOKE.FileReader_getIntMatrixKeyNameByIndex(swigCPtr, a_index);
      return ret;
    }

    /// <summary>
    /// Looks up an int matrix by key and returns an owning buffer. a_ok is written back by
    /// reference.
    /// </summary>
    public ConstBufferInt getIntMatrix(string a_key, ref bool a_ok) {
      ConstBufferInt ret = new ConstBufferInt(ZalneTiaCSharpWrapperPINVOKE.FileReader_getIntMatrix__SWIG_0(swigCPtr, a_key, ref a_ok), true);
      return ret;
    }

    public ConstBufferInt getIntMatrix(string a_key) {
      ConstBufferInt ret = new ConstBufferInt(ZalneTiaCSharpWrapperPINVOKE.FileReader_getIntMatrix__SWIG_1(swigCPtr, a_key), true);
      return ret;
    }

    public ConstBufferDouble getDoubleMatrix(string a_key, ref bool a_ok) {
      ConstBufferDouble ret = new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.FileReader_getDoubleMatrix__SWIG_0(swigCPtr, a_key, ref a_ok), true);
      return ret;
    }

    public ConstBufferDouble getDoubleMatrix(string a_key) {
      ConstBufferDouble ret = new ConstBufferDouble(ZalneTiaCSharpWrapperPINVOKE.FileReader_getDoubleMatrix__SWIG_1(swigCPtr, a_key), true);
      return ret;
    }

  }

}
