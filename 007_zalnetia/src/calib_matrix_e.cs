namespace zalnetia {

/// <summary>
/// Matrices a binary header can hold; the value is the index into the header's table of available
/// matrices.
/// </summary>
public enum calib_matrix_e {
  CALIB_MATRIX_SPECTRAL_CALIB = 0,
  CALIB_MATRIX_QE = 1,
  CALIB_MATRIX_RE = 2,
  CALIB_MATRIX_BACKGROUND = 3,
  CALIB_MATRIX_BAD_PIXELS = 4,
  CALIB_MATRIX_BACKGROUND_LAST = 5,
  CALIB_MATRIX_SPECTRAL_FWHM = 6,
  CALIB_MATRIX_SPECTRAL_FWHM_ALL = 7,
  CALIB_MATRIX_SPECTRAL_CALIBRATION_MATRIX = 8,
  CALIB_MATRIX_QE_ALL = 9,
  CALIB_MATRIX_TEMPERATURE_COMPENSATION = 10
}

}
