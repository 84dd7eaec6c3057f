namespace zalnetia {

/// <summary>
/// State of a camera shutter (SHUTTER_STATUS_*) or of an external shutter (the short names).
/// </summary>
public enum ShutterStatus {
  SHUTTER_STATUS_UNKNOWN = 0,
  SHUTTER_STATUS_OPEN = 1,
  SHUTTER_STATUS_CLOSED = 2,
  Opening = 3,
  Open = SHUTTER_STATUS_OPEN,
  Closing = 4,
  Closed = SHUTTER_STATUS_CLOSED
}

}
