namespace ppsdk
{
    /// <summary>
    /// Selects a single resampling direction; the numeric values are fixed and must not be
    /// renumbered.
    /// </summary>
    public enum ResamplingType_e : int
    {
        ZALNETIA_PPSDK_RESAMPLING_TYPE_NONE = 0,
        ZALNETIA_PPSDK_RESAMPLING_TYPE_SPATIAL = 1,
        ZALNETIA_PPSDK_RESAMPLING_TYPE_SPECTRAL = 2
    }

    /// <summary>
    /// Resampling mode, where the two combined members state the order in which the spatial and
    /// spectral passes run. The values differ from ResamplingType_e, so a Resampling_e must never
    /// be cast directly to a ResamplingType_e or back; SPATIAL is 1 there but 3 here.
    /// </summary>
    public enum Resampling_e : int
    {
        /// <summary>
        /// Zero means no resampling, so a default-initialized Resampling_e requests none.
        /// </summary>
        ZALNETIA_PPSDK_RESAMPLING_NONE = 0,
        /// <summary>
        /// Spatial pass first, then spectral; ordering may change results because each pass
        /// resamples the other's output.
        /// </summary>
        ZALNETIA_PPSDK_RESAMPLING_SPATIAL_SPECTRAL = 1,
        ZALNETIA_PPSDK_RESAMPLING_SPECTRAL_SPATIAL = 2,
        ZALNETIA_PPSDK_RESAMPLING_SPATIAL = 3,
        ZALNETIA_PPSDK_RESAMPLING_SPECTRAL = 4
    }
    /// <summary>
    /// Result codes carried as int values, so the numbers must stay fixed. Positive values mean
    /// success or status, zero means not initialized, and negative values are errors grouped by
    /// hundreds per subsystem (for example -1xx quantum efficiency, -8xx spatial resampling, -6xxx
    /// batch). A success check must test for the positive codes rather than only for OK, because
    /// OK_UPDATED, OK_NOT_UPDATED and HSIFILE_READER_OK also report success.
    /// </summary>
    public enum ReturnCode_e : int
    {
        /// <summary>
        /// OK is 1, not 0; a check of "== 0" for success would match NOT_INITIALIZED instead.
        /// </summary>
        ZALNETIA_PPSDK_OK = 1,
        /// <summary>
        /// Success in which internal matrices or parameters were recomputed; NOT_UPDATED is success
        /// with nothing recomputed.
        /// </summary>
        ZALNETIA_PPSDK_OK_UPDATED = 2,
        ZALNETIA_PPSDK_OK_NOT_UPDATED = 3,
        ZALNETIA_PPSDK_HSIFILE_READER_OK = 4,
        /**\brief Batch already running  */
        ZALNETIA_PPSDK_BATCH_ALREADY_RUNNING = 10,
        /// <summary>
        /// Zero is also the default value of this enum, so an unset ReturnCode_e reads as
        /// NOT_INITIALIZED rather than OK.
        /// </summary>
        ZALNETIA_PPSDK_NOT_INITIALIZED = 0,   /**< Not initialized */
        ZALNETIA_PPSDK_SPATIALSIZE_NOTFOUND = -1,       /**< Spatial size not found  */
        ZALNETIA_PPSDK_SPECTRALSIZE_NOTFOUND = -2,       /**< Spectral size not found   */
        ZALNETIA_PPSDK_INTEGRATIONTIME_NOTFOUND = -3,       /**< Integration time not found  */
        ZALNETIA_PPSDK_WRONGSIZE = -4,       /**< Wrong size   */
        /// <summary>
        /// Codes -101 to -103 cover quantum efficiency; each block of hundred-codes keeps NOTFOUND
        /// before WRONGSIZE within its group.
        /// </summary>
        ZALNETIA_PPSDK_QE_QEALL_NOTFOUND = -101,    /**< QE and QEAll not found   */
        ZALNETIA_PPSDK_QE_WRONGSIZE = -102,    /**< Wrong size for Quantum Efficiency   */
        ZALNETIA_PPSDK_QEALL_WRONGSIZE = -103,    /**< Wrong size for WR Quantum Efficiency   */
        ZALNETIA_PPSDK_RE_NOTFOUND = -201,    /**<  Relative Response not found  */
        ZALNETIA_PPSDK_RE_WRONGSIZE = -202,    /**<  Wrong size of Relative Response   */
        ZALNETIA_PPSDK_BACKGROUND_NOTFOUND = -301,    /**< Background is not found  */
        ZALNETIA_PPSDK_BACKGROUND_WRONGSIZE = -302,    /**< Background is wrong size */
        ZALNETIA_PPSDK_BACKGROUND_AT_LAST_FRAME_NUMBER_NOTFOUND = -303,    /**< Background at last frame number not found  */
        ZALNETIA_PPSDK_BADPIXELS_OUTOFRANGE = -401,    /**< Bad pixels location is out of range  */
        ZALNETIA_PPSDK_BADPIXELS_WRONGSIZE = -402,    /**< Bad Pixel vector max index is larger than sensor columns  */
        ZALNETIA_PPSDK_BADPIXELS_INITIALIZEISSUE = -403,    /**< Bad Pixel matrix could not be created  */
        ZALNETIA_PPSDK_BADPIXELS_CORRECTIONISSUE = -404,    /**<  Bad Pixel matrix could not be corrected */
        ZALNETIA_PPSDK_SPECTRALCAL_VECTOR_MATRIX_NOTFOUND = -501,    /**< Spectral Calibration Vector and Matrix not found   */
        ZALNETIA_PPSDK_SPECTRALCAL_VECTOR_NOTFOUND = -502,    /**< Spectral Calibration Vector not found  */
        ZALNETIA_PPSDK_SPECTRALCAL_MATRIX_NOTFOUND = -503,    /**< Spectral Calibration Matrix not found  */
        /// <summary>
        /// -504 is not defined; numbering in this group continues at -505.
        /// </summary>
        ZALNETIA_PPSDK_SPECTRALCAL_VECTOR_WRONGSIZE = -505,    /**< Wrong size of Spectral Calibration Vector   */
        ZALNETIA_PPSDK_SPECTRALCAL_MATRIX_WRONGSIZE = -506,    /**< Wrong size of Spectral Calibration Matrix   */
        /// <summary>
        /// Codes -6xx cover spectral resampling and mirror the -8xx spatial resampling group with
        /// the same offsets, so -604 and -804 both mean an illegal method.
        /// </summary>
        ZALNETIA_PPSDK_RESAMPLED_CENTRALWAVELENGTHS_NOTFOUND = -601,    /**< Image Center Wavelengths not found for calibrated or resempled wavelengths  */
        ZALNETIA_PPSDK_RESAMPLED_CENTRALWAVELENGTHS_WRONGSIZE = -602,    /**< Wrong size of Image Center Wavelengths for resampled wavelengths   */
        ZALNETIA_PPSDK_RESAMPLED_SPECTRALSIZE_NOTFOUND = -603,    /**< Size of resampled wavelengths not found  */
        ZALNETIA_PPSDK_RESAMPLED_SPECTRAL_ILLEGALMETHOD = -604,    /**< Illegal resampling method for resampled wavelengths  */
        ZALNETIA_PPSDK_RESAMPLED_SPECTRAL_METADATAERROR = -605,    /**< Resampling wavelengths not found in meta data */
        ZALNETIA_PPSDK_RESAMPLED_SPECTRAL_FAIL = -606,    /**<  Calculation of spectral parameters failed */
        ZALNETIA_PPSDK_RESAMPLED_SPECTRAL_OFMATRIX_FAIL = -607,    /**<  Failed in Calculation of spectral resampling matrix */
        ZALNETIA_PPSDK_RESAMPLED_SPECTRAL_WEIGHTS_WRONGSIZE = -608,    /**<  Failed in calculation of spectral weights, matrix has wrong size */
        ZALNETIA_PPSDK_RESAMPLED_SPECTRAL_INDICES_WRONGSIZE = -609,    /**<  Failed in calculation of spectral indices, matrix has wrong size */
        ZALNETIA_PPSDK_SPATIALCAL_MATRIX_NOTFOUND = -701,    /**<  Spatial Calibration Matrix not found  */
        ZALNETIA_PPSDK_SPATIALCAL_MATRIX_WRONGSIZE = -702,    /**<  Spatial Calibration Matrix has wrong size    */
        ZALNETIA_PPSDK_RESAMPLED_CENTRALPIXELS_NOTFOUND = -801,    /**< Image Center pixels not found in calibration file for resampled position   */
        ZALNETIA_PPSDK_RESAMPLED_CENTRALPIXELS_WRONGSIZE = -802,    /**<  Image Center pixels has wrong size for resampled position */
        ZALNETIA_PPSDK_RESAMPLED_SPATIALSIZE_NOTFOUND = -803,    /**<  Spatial size not found for resampled position  */
        ZALNETIA_PPSDK_RESAMPLED_SPATIAL_ILLEGALMETHOD = -804,    /**<  Interpolation method not found for resampled position  */
        ZALNETIA_PPSDK_RESAMPLED_SPATIAL_METADATAERROR = -805,    /**<  Interpolation lines not found in meta data for resampled position  */
        ZALNETIA_PPSDK_RESAMPLED_SPATIAL_FAIL = -806,    /**<  Calculation of resampled spatial parameters failed  */
        ZALNETIA_PPSDK_RESAMPLED_SPATIAL_OFMATRIX_FAIL = -807,    /**<  Failed in Calculation of spatial resampling matrix for resampled position */
        ZALNETIA_PPSDK_RESAMPLED_SPATIAL_WEIGHTS_WRONGSIZE = -808,    /**<  Failed in calculation of spatial weights for resampled position, matrix has wrong size  */
        ZALNETIA_PPSDK_RESAMPLED_SPATIAL_INDICES_WRONGSIZE = -809,    /**<  Failed in calculation of spatial indices for resampled position, matrix has wrong size */
        /// <summary>
        /// Codes -9xx cover reflectance: -90x the reference panel, -95x the target, and -975 to
        /// -981 the combined reflectance step.
        /// </summary>
        ZALNETIA_PPSDK_REFPANEL_REFLECTANCE_NOTFOUND = -901,     /**<  Reflectance of reference panel not found  */
        ZALNETIA_PPSDK_REFPANEL_WAVELENGTHS_NOTFOUND = -902,    /**<  Center wavelengths of reference panel not found  */
        ZALNETIA_PPSDK_REFPANEL_WAVELENGTHS_NOTINRANGE = -903,    /**<  Center wavelengths of reference panel not in data wavelength range  */
        ZALNETIA_PPSDK_REFPANEL_SIZE_NOTINITIALIZED = -904,    /**< The size of the reflectance and wavelengths have not been initialized */
        ZALNETIA_PPSDK_REFPANEL_SIZE_MISMATCH = -905,    /**<  The size of the reflectance and wavelengths are not the same  */
        ZALNETIA_PPSDK_REFPANEL_READ_FAIL = -906,    /**<  Failed in reading reference panel reflectance    */
        ZALNETIA_PPSDK_REFLECTANCETARGET_NOTFOUND = -950,    /**<  Reflectance of target not found  */
        ZALNETIA_PPSDK_REFLECTANCETARGET_WAVELENGTHS_NOTFOUND = -951,    /**<  Center wavelengths of target not found  */
        ZALNETIA_PPSDK_REFLECTANCETARGET_READ_FAIL = -952,    /**<  Failed in reading reference target reflectance    */
        ZALNETIA_PPSDK_REFLECTANCETARGET_REFPANELREFLECTANCE_NOTMATCH = -975,    /**<  Target Reflectance and Panel Reflectance does not match */
        ZALNETIA_PPSDK_REFLECTANCE_FAIL = -980,   /**<  Failed in reflectance calculation */
        ZALNETIA_PPSDK_REFLECTANCE_REQUIREMENT_NOMATCH = -981,    /**<  Requirement do not match. Please ensure images correctly calibrated before reflectance */
        ZALNETIA_PPSDK_ILLEGAL_CALIBRATION_METHOD = -1001,    /**<  Illegal calibration method  */
        /// <summary>
        /// Returned when a ResamplingType_e value is outside its defined members.
        /// </summary>
        ZALNETIA_PPSDK_ILLEGAL_RESAMPLING_DIRCTEION = -1002,    /**<  Illegal direction for resampling type not "spatial" or "spectral"        */
        /// <summary>
        /// Returned when a Resampling_e value is outside its defined members.
        /// </summary>
        ZALNETIA_PPSDK_ILLEGAL_RESAMPLING_TYPE = -1003,    /**<  Illegal resampling type not "Spatial to spectral" or "Spectral to Spatial"        */
        ZALNETIA_PPSDK_CALP_PIXELSIZEX_NOTFOUND = -1101,    /**<  Pixel size X not found  */
        ZALNETIA_PPSDK_CALP_PIXELSIZEY_NOTFOUND = -1102,    /**<  Pixel size Y not found  */
        ZALNETIA_PPSDK_CALP_APERTTURESIZE_NOTFOUND = -1103,    /**<  Appertture size not found  */
        ZALNETIA_PPSDK_CALP_SF_NOTFOUND = -1104,    /**< Spectral FWHM not found  */
        ZALNETIA_PPSDK_CALP_DW_NOTFOUND = -1105,    /**<  Band interval not found   */
        ZALNETIA_PPSDK_CALP_SATURATEDVALUE_NOTFOUND = -1106,    /**<  Saturated value not found */
        ZALNETIA_PPSDK_CALP_BITSHIFT_NOTFOUND = -1107,    /**<  Bitshift not found */
        ZALNETIA_PPSDK_CALP_INTEGRATIONTIME_NOTFOUND = -1108,    /**<  Integrationtime not found */
        ZALNETIA_PPSDK_PROCESSING_NOTREADY = -1201,    /**<  Not all vectors or matrix pointers necessary for processings is ready */
        ZALNETIA_PPSDK_RAD_NOTREADY = -1202,    /**<  Not all vectors or matrix pointers necessary for radiometric processing is ready */
        ZALNETIA_PPSDK_RAD_FAIL = -1203,    /**<  Failed in the radiometric processing */
        ZALNETIA_PPSDK_IMGSIZE_INPUTSIZE_NOTMATCH = -1301,    /**< Size of input-images do not match  */
        ZALNETIA_PPSDK_IMGSIZE_OUTPUTSIZE_NOTMATCH = -1302,    /**< Size of output-image does not match  */
        ZALNETIA_PPSDK_BIN_SPATIAL_FAIL = -1401,    /**< Failed in spatial binning  */
        ZALNETIA_PPSDK_BIN_SPECTRAL_FAIL = -1501,    /**< Failed in spectral binning  */
        ZALNETIA_PPSDK_TEMPCOMPENSATION_SIZE_NOMATCH = -1601,    /**< Size of  temperature compensation vector do not match with image */
        /// <summary>
        /// A lack of lines in the meta data is reported with this code, not with a size-mismatch
        /// code.
        /// </summary>
        ZALNETIA_PPSDK_UPDATE_MATRICES_FAIL = -1701,    /**< Failed to update the matrices due to lack of lines. Please ensure that there is enough lines in the meta data. */
        /// <summary>
        /// Codes -20xx cover resizing and -21xx along-track interpolation; NOTINITIALIZED opens
        /// each group at the round number.
        /// </summary>
        ZALNETIA_PPSDK_RESIZE_NOTINITIALIZED = -2000,    /**<  The resize onject has not been initialized   */
        ZALNETIA_PPSDK_RESIZE_PARAMETER_FAIL = -2001,    /**<  Failed in calculation of resize parameter. */
        ZALNETIA_PPSDK_RESIZE_IMAGESIZE_FAIL = -2002,    /**<  Failed while calculating resized image size - wrong size of input image.  */
        ZALNETIA_PPSDK_RESIZE_MEMORY_ALLOCATION_FAIL = -2003,    /**<  Failed to allocate memory for the resized image */
        ZALNETIA_PPSDK_RESIZE_DIRECTION_FAIL = -2004,    /**<  Failed to set resize direction */
        /// <summary>
        /// Also returned after the matrix memory has changed, so the object must be initialized
        /// again before it is used.
        /// </summary>
        ZALNETIA_PPSDK_ALONGTRACK_INTERPOLATION_NOTINITIALIZED = -2100,    /**<  Along-track onject has not been initialized or changes of matrix memory   */
        ZALNETIA_PPSDK_ALONGTRACK_INTERPOLATION_MEMORY_ALLOCATION_FAIL = -2101,    /**<  Failed to allocate memory for the along track interpolation result */
        ZALNETIA_PPSDK_ALONGTRACK_INTERPOLATION_IMAGESIZE_NOTMATCH = -2102,    /**<  Size of input image don't match along-track interpolation parameter   */
        ZALNETIA_PPSDK_ALONGTRACK_INTERPOLATION_NUMBER_OF_FRAMES_NOTMATCH = -2103,    /**<  Number of input frames don't match along-track interpolation parameter   */
        ZALNETIA_PPSDK_ALONGTRACK_INTERPOLATION_RESAMPLING_POSITIONS_WRONGSIZE = -2104, /**<  resampling positions vector has wrong size  */
        /// <summary>
        /// Codes -5xxx cover merging, hsifile reading and file writing; -5700 and -5701 pair with
        /// the positive HSIFILE_READER_OK.
        /// </summary>
        ZALNETIA_PPSDK_MERGE_SPATIALSIZE_NOTMATCH = -5000,    /**<  Failed in merging, spatial size do not match  */
        ZALNETIA_PPSDK_MERGE_SPECTRALSIZE_NOTMATCH = -5001,    /**<  Failed in merging, spectral size do not match  */
        ZALNETIA_PPSDK_MERGE_WEIGHT_CALCULATION_FAIL = -5050,    /**<  Failed in merging, wait calculation failed */
        ZALNETIA_PPSDK_MERGE_NUMBER_OF_IMAGES_FAIL = -5100,    /**<  Failed in merging setting number of images failed */
        ZALNETIA_PPSDK_MERGE_IMAGE_ID_NOTMATCH = -5110,    /**<  Failed in merging, image ids do not match */
        ZALNETIA_PPSDK_MERGE_IMAGESIZE_NOTMATCH = -5120,    /**<  Failed in merging, input image sizes do not match */
        ZALNETIA_PPSDK_MERGE_DIRECTION_FAIL = -5130,    /**<  Failed in setting merge direction */
        ZALNETIA_PPSDK_MERGE_MEMORY_ALLOCATION_FAIL = -5500,    /**<  Failed in merging, memory allocation issue  */
        ZALNETIA_PPSDK_HSIFILE_READER_OPEN_FAIL = -5700,    /**<  Failed in reading hsifile, could not open */
        ZALNETIA_PPSDK_HSIFILE_READER_READ_FAIL = -5701,    /**<  Failed in reading hsifile, could not read image */
        ZALNETIA_PPSDK_FILE_WRITE_FAIL = -5900,             /**<  Failed in write image to file */
        /// <summary>
        /// Codes -60xx cover batch preparation and processing; -6006 is not defined.
        /// </summary>
        ZALNETIA_PPSDK_BATCH_NOT_ENOUGH_IMAGES = -6000,     /**<  Not enough images(numberOfPostProcessings) are provided to batch  */
        ZALNETIA_PPSDK_BATCH_PRIMARYIMAGE_SIZE_NOTFOUND = -6001,    /**<  Size of primary image not found  */
        ZALNETIA_PPSDK_BATCH_PRIMARYIMAGE_RESIZEPARAMETER_FAIL = -6002,    /**<  Failed setting ResizeParameters for primary camera */
        ZALNETIA_PPSDK_BATCH_IMAGE_ID_FAIL = -6003,   /**<  Failed while getting image ID */
        /// <summary>
        /// Indicates that the number of post processings must be set before the batch file path is
        /// prepared.
        /// </summary>
        ZALNETIA_PPSDK_BATCH_PROCESSING_INPUTS_NOTFOUND = -6004,      /**<  Number of post processings not set before preparing batch file path  */
        ZALNETIA_PPSDK_BATCH_PROCESSING_INPUTS_FAIL = -6005,      /**<  Number of post processings or image ID not found  */
        ZALNETIA_PPSDK_BATCH_PROCESSING_POSITIONS_FILE_PRIMARY_CAMERA_MISSING = -6007,   /**<  "Missing primary camera in positions file" */
        ZALNETIA_PPSDK_BATCH_PROCESSING_POSITIONS_FILE_SECONDARY_CAMERA_MISSING = -6008,   /**<  "Missing secondary camera in positions file" */
        ZALNETIA_PPSDK_BATCH_PROCESSING_POSITIONS_FILE_PRIMARY_CAMERA_LINE_NUMBER_FAIL = -6009,   /**<  "Primary camera line number vector has wrong size" */
        /// <summary>
        /// Primary and secondary camera serial numbers must match before ResizeParameters for the
        /// primary camera can be set.
        /// </summary>
        ZALNETIA_PPSDK_BATCH_SERIAL_NUMBER_MISMATCH = -6010,    /**<  Error in batch preparation setting ResizeParameters for primary camera, Serial numbers for primary and secondary cameras do not match.  */
        ZALNETIA_PPSDK_BATCH_ABORTED = -6011,       /**<  Error in batch preparation - Batch aborted */
        ZALNETIA_PPSDK_JSONREADER_OPEN_FAIL = -6100,      /**< Could not open re configuraton file  */
        ZALNETIA_PPSDK_PIXEL_CORRESPONDENCE_FAIL = -6500,   /**<  Failed to calculate pixel correspondence */
        /// <summary>
        /// Catch-all code used when an exception was noticed; it is the lowest value, so range
        /// checks on error groups should not absorb it.
        /// </summary>
        ZALNETIA_PPSDK_EXCEPTION_NOTICED = -9999,           /**< Exception failure */
    }
}
