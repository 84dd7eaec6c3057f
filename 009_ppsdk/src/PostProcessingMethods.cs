namespace ppsdk
{
    /// <summary>
    /// Layout of an image in memory or on file: per line band rows (BIL), per band whole images
    /// (BSQ), or per pixel all bands (BIP).
    /// </summary>
    public enum InterleaveDataType_e : int
    {
        ZALNETIA_PPSDK_INTERLEAVE_BIL = 0,
        ZALNETIA_PPSDK_INTERLEAVE_BSQ = 1,
        ZALNETIA_PPSDK_INTERLEAVE_BIP = 2
    }
    /// <summary>
    /// Radiometric level an image was brought to.
    /// </summary>
    public enum CalibrationMethod_e : int
    {
        ZALNETIA_PPSDK_CALIBRATION_NONE = 0,
        ZALNETIA_PPSDK_CALIBRATION_RADIANCE = 1,
        ZALNETIA_PPSDK_CALIBRATION_REFLECTANCE = 2
    }
    /// <summary>
    /// Interpolation used when resampling onto a new grid.
    /// </summary>
    public enum ResamplingMethod_e : int
    {
        ZALNETIA_PPSDK_RESAMPLING_METHOD_LINEAR = 0,
        ZALNETIA_PPSDK_RESAMPLING_METHOD_NEAREST = 1
    }
    /// <summary>
    /// Interpolation used along track between lines.
    /// </summary>
    public enum InterpolationMethod_e : int
    {
        ZALNETIA_PPSDK_INTERPOLATION_LINEAR = 0,
        ZALNETIA_PPSDK_INTERPOLATION_NEAREST = 1
    }
}
