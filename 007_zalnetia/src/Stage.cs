/*
 * Drives one native stage. Each call passes the handle to native code and casts the int result to
 * ReturnCode, where a negative value is an error. Readings come back through ref or out
 * parameters, so the caller checks the code before using them. Wrappers from StageManager have no
 * ownership, so Dispose leaves the stage itself alone. Speed, limits and positions share the
 * stage's own unit, so moveAbsolute targets compare directly with getAbsoluteMin and
 * getAbsoluteMax.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Wrapper for one native stage. Stages from StageManager.getStageByIndex are not owned. Positions
/// are in the stage's hardware unit.
/// </summary>
public class Stage : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Stage(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Stage obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Stage() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Ownership alone decides whether the native stage is deleted. For a stage from getStageByIndex,
  /// this only zeroes the handle.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_Stage(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  public ReturnCode getType(out string a_type) {
    // a_type is an out string filled by the native call. Read it only when the code is OK.
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_getType(swigCPtr, out a_type);
    return ret;
  }

  public string getId() {
    // Unlike getType, the id comes back directly with no return code to check.
    string ret = ZalneTiaCSharpWrapperPINVOKE.Stage_getId(swigCPtr);
    return ret;
  }

  public ReturnCode setPeriodicMovementCheckRequired(bool a_required) {
    // Turns the periodic movement check on or off. getMoveStatusFromPeriodicChecker reads what
    // that check reports.
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_setPeriodicMovementCheckRequired(swigCPtr, a_required);
    return ret;
  }

  public ReturnCode getPosition(ref double a_position) {
    // ref means the caller must initialise a_position first. If the call fails, the value may
    // still be the caller's.
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_getPosition(swigCPtr, ref a_position);
    return ret;
  }

  public ReturnCode getSpeed(ref double a_speed) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_getSpeed(swigCPtr, ref a_speed);
    return ret;
  }

  public ReturnCode getMaxSpeed(ref double a_speed) {
    // The maximum uses the same unit as setSpeed, so the two can be compared directly.
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_getMaxSpeed(swigCPtr, ref a_speed);
    return ret;
  }

  public ReturnCode setSpeed(double a_speed) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_setSpeed(swigCPtr, a_speed);
    return ret;
  }

  public ReturnCode getAbsoluteMin(ref double a_position) {
    // getAbsoluteMin and getAbsoluteMax report the travel range in the stage's unit. A
    // moveAbsolute target can be checked against them before the call.
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_getAbsoluteMin(swigCPtr, ref a_position);
    return ret;
  }

  public ReturnCode getAbsoluteMax(ref double a_position) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_getAbsoluteMax(swigCPtr, ref a_position);
    return ret;
  }

  public ReturnCode getMoveStatusFromPeriodicChecker(ref bool a_targetSpeedMet, ref bool a_positiveDirection) {
    // Both flags are written through ref. They only mean something once the periodic check is on
    // and the code is OK.
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_getMoveStatusFromPeriodicChecker(swigCPtr, ref a_targetSpeedMet, ref a_positiveDirection);
    return ret;
  }

  public ReturnCode isMoving(ref bool a_moving) {
    // a_moving is written by native code. Polling it is one way to see when a move has finished.
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_isMoving(swigCPtr, ref a_moving);
    return ret;
  }

  public ReturnCode stop() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_stop(swigCPtr);
    return ret;
  }

  public ReturnCode moveAbsolute(double a_position) {
    // The returned code tells whether the native side accepted the move, in the same unit as
    // getPosition. It does not mean the stage has arrived.
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_moveAbsolute(swigCPtr, a_position);
    return ret;
  }

  public ReturnCode setCurrentAsZero() {
    // Redefines zero at the current position, so later position readings and moveAbsolute targets
    // are relative to it.
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_setCurrentAsZero(swigCPtr);
    return ret;
  }

  public ReturnCode moveHome() {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_moveHome(swigCPtr);
    return ret;
  }

  public ReturnCode getAcceleration(ref double a_acceleration) {
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_getAcceleration(swigCPtr, ref a_acceleration);
    return ret;
  }

  public ReturnCode getDeceleration(ref double a_deceleration) {
    // Like getAcceleration, the value is returned by ref and is only meaningful when the code is
    // OK.
    ReturnCode ret = (ReturnCode)ZalneTiaCSharpWrapperPINVOKE.Stage_getDeceleration(swigCPtr, ref a_deceleration);
    return ret;
  }
}

}
