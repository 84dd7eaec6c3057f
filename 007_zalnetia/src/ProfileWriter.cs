/*
 * Writes UniformProfile records through a native writer that the public constructor creates and
 * owns. The expected order is open with a file name, then addUniformProfileLine for each profile,
 * then close. Each step returns the native bool.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Writes uniform profiles to a profile (.bin) file that starts with a FileHeader.
/// </summary>
public class ProfileWriter : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ProfileWriter(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ProfileWriter obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ProfileWriter() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Dispose deletes the native writer only if it is owned. It calls nothing else, so it does not
  /// call close.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_ProfileWriter(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public ProfileWriter() : this(ZalneTiaCSharpWrapperPINVOKE.new_ProfileWriter(), true) {
  }

  public bool open(string a_fileName) {
    // The file name is marshalled as a string. Success or failure is the native bool.
    bool ret = ZalneTiaCSharpWrapperPINVOKE.ProfileWriter_open(swigCPtr, a_fileName);
    return ret;
  }

  public bool close() {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.ProfileWriter_close(swigCPtr);
    return ret;
  }

  public bool addUniformProfileLine(UniformProfile a_profile) {
    // getCPtr passes a null profile as a zero pointer. The native layer may record an exception
    // for it, which is rethrown here.
    bool ret = ZalneTiaCSharpWrapperPINVOKE.ProfileWriter_addUniformProfileLine(swigCPtr, UniformProfile.getCPtr(a_profile));
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }
}

}
