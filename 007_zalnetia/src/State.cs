namespace zalnetia {

/// <summary>
/// Operating state of an FTIR camera.
/// </summary>
public enum State {
  FTIR_STATE_UNKNOWN = 0,
  FTIR_STATE_HIBERNATE = 1,
  FTIR_STATE_CALIBRATION_ONGOING = 2,
  FTIR_STATE_SPECTROMETER_MODE = 3
}

}
