namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// The SDK's process-wide logger. createInstance makes it, getInstance hands out a non-owning
/// wrapper. Messages reach every connected LoggerCallback.
/// </summary>
public class Logger : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Logger(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Logger obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Logger() {
    Dispose(false);
  }

  /// <summary>
  /// Disposing the wrapper from getInstance also deletes the native logger, so that the next
  /// createInstance starts a fresh one.
  /// </summary>
  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (disposing) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_Logger(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public static void createInstance(bool a_logToFile) {
    ZalneTiaCSharpWrapperPINVOKE.Logger_createInstance(a_logToFile);
  }

  public static Logger getInstance() {
    IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.Logger_getInstance();
    Logger ret = (cPtr == IntPtr.Zero) ? null : new Logger(cPtr, false);
    return ret;
  }

  public enum zalnetia_logtype_t {
    INFO,
    DEBUG,
    ERR,
    WARN,
    PERF
  }

}

}
