namespace zalnetia {

/// <summary>
/// Result of a native call, shared by every module of the SDK. Errors are negative, so a check of
/// "&lt; OK" finds them. The modules spell success differently (OK, RETURN_CODE_OK, RC_OK, FTIR_OK,
/// CRes_NOERROR, NoError); all of them are the one value 0.
/// </summary>
public enum ReturnCode {
  OK = 0,
  RETURN_CODE_OK = OK,
  RC_OK = OK,
  FTIR_OK = OK,
  CRes_NOERROR = OK,
  NoError = OK,
  RETURN_CODE_ERROR = -1,
  RETURN_CODE_NOT_INITIALIZED = -2,
  RETURN_CODE_INVALID_ARGUMENT = -3,
  RETURN_CODE_TIMEOUT = -4,
  RETURN_CODE_NOT_CONNECTED = -5,
  RETURN_CODE_PARAMETER_NOT_SUPPORTED = -4001,
  RETURN_CODE_NO_CHANGE = -4002,
  RETURN_CODE_ACQUISITION_NOT_TARGET_REACH = -4003
}

}
