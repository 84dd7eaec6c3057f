namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Director class: derive from it and override handle to receive the SDK's log messages. The
/// constructor connects the instance to the native logger; Dispose disconnects it.
/// </summary>
public class LoggerCallback : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal LoggerCallback(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(LoggerCallback obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~LoggerCallback() {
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
          ZalneTiaCSharpWrapperPINVOKE.delete_LoggerCallback(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public LoggerCallback() : this(ZalneTiaCSharpWrapperPINVOKE.new_LoggerCallback(), true) {
    SwigDirectorConnect();
  }

  public virtual void handle(long a_seconds, ulong a_milliseconds, Logger.zalnetia_logtype_t a_type, string a_message) {
  }

  private void SwigDirectorConnect() {
    swigDelegate0 = SwigDirectorMethodhandle;
    ZalneTiaCSharpWrapperPINVOKE.LoggerCallback_director_connect(swigCPtr, swigDelegate0);
  }

  private void SwigDirectorMethodhandle(long a_seconds, ulong a_milliseconds, int a_type, string a_message) {
    handle(a_seconds, a_milliseconds, (Logger.zalnetia_logtype_t)a_type, a_message);
  }

  // Kept in a field so the delegate lives as long as the native side may call it.
  private Action<long, ulong, int, string> swigDelegate0;

}

}
