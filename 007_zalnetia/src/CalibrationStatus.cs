namespace zalnetia {

/// <summary>
/// Outcome of the last FTIR camera calibration.
/// </summary>
public enum CalibrationStatus {
  FTIR_CALIBRATION_OK = 0,
  FTIR_CALIBRATION_NO_CALIBRATION = 1,
  FTIR_CALIBRATION_ONGOING = 2,
  FTIR_CALIBRATION_FAILED = -1
}

}
