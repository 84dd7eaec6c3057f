namespace zalnetia {

/// <summary>
/// Processing applied to an image line before Camera.getNextImage hands it out: raw, raw with bad
/// pixels corrected, background subtracted (BS), or radiometrically calibrated (RE).
/// </summary>
public enum ImageOptions {
  IMAGE_OPTION_RAW = 0,
  IMAGE_OPTION_RAW_BP = 1,
  IMAGE_OPTION_BS = 2,
  IMAGE_OPTION_RE = 3
}

}
