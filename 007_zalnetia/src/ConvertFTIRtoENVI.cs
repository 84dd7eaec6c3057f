/*
 * Drives a native FTIR-to-ENVI converter that the public constructor creates and owns. A caller
 * may set a serial number and a reflectance converter before calling convertImage with the source
 * and destination paths. Each call returns the native bool.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Converts FTIR cubes (.sc) to ENVI files, to reflectance when a converter is set.
/// </summary>
public class ConvertFTIRtoENVI : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ConvertFTIRtoENVI(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ConvertFTIRtoENVI obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ConvertFTIRtoENVI() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Deletes the native converter only when this wrapper owns it. The FTIRReflectanceConverter
  /// passed in earlier is a separate object and is not touched here.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_ConvertFTIRtoENVI(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public ConvertFTIRtoENVI() : this(ZalneTiaCSharpWrapperPINVOKE.new_ConvertFTIRtoENVI(), true) {
  }

  public bool setSerialNumber(uint a_serialNumber) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.ConvertFTIRtoENVI_setSerialNumber(swigCPtr, a_serialNumber);
    return ret;
  }

  public bool setReflectanceConverter(FTIRReflectanceConverter a_converter) {
    // getCPtr turns a null converter into a zero pointer, so null is still passed to native code.
    // Any exception the native layer recorded during the call is then rethrown here, so a failure
    // can surface as an exception instead of false.
    bool ret = ZalneTiaCSharpWrapperPINVOKE.ConvertFTIRtoENVI_setReflectanceConverter(swigCPtr, FTIRReflectanceConverter.getCPtr(a_converter));
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public bool convertImage(string a_source, string a_destination) {
    // Both paths are marshalled as strings. The bool comes straight from native code.
    bool ret = ZalneTiaCSharpWrapperPINVOKE.ConvertFTIRtoENVI_convertImage(swigCPtr, a_source, a_destination);
    return ret;
  }
}

}
