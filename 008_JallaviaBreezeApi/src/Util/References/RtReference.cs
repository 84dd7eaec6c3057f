namespace Jallavia.Breeze.Api.Util.References;

using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using System;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;

/// <summary>
/// Collection of references.
/// </summary>
public class RtReference
{
    /// <summary>
    /// Every per-camera array below has this many slots, so camera ids must lie in 0 to MaxSize - 1
    /// or indexing throws.
    /// </summary>
    public static readonly int MaxSize = 10;

    /// <summary>Gets or sets the MultiCameraMode.</summary>
    /// <value>The MultiCameraMode.</value>
    public MultiCamera.MultiCameraMode MultiCameraMode { get; set; }

    public IntegrationTime.IntegrationTimes MeasurementIntegrationTime;
    public FrameCount MeasurementFrameCount;
    public RefFrame RefFrame;

    /// <summary>The white reference enumerate.</summary>
    public WhiteReference?[] WhiteReference = new WhiteReference[MaxSize];  //Variable White Reference

    /// <summary>The dark reference enumerate.</summary>
    public DarkReference?[] DarkReference = new DarkReference[MaxSize];      //Dark Reference

    /// <summary>The dark reference after enumerate.</summary>
    public DarkReferenceAfter?[] DarkReferenceAfter = new DarkReferenceAfter[MaxSize];     //End Dark Reference

    public DarkReferenceWr?[] DarkReferenceWr = new DarkReferenceWr[MaxSize];     //White Reference Dark Reference

    /// <summary>The raw header for the reference.</summary>
    public ZalneTiaHeader?[] BinaryHeader = new ZalneTiaHeader[MaxSize];   //We need the header too

    public FloatFrame[] AverageDarkReference = new FloatFrame[MaxSize];

    public FloatFrame[] AverageWhiteReference = new FloatFrame[MaxSize];
    
    /// <summary>Initializes a new instance of the <see cref="RtReference"/> class. </summary>
    public RtReference() {
    }

    /// <summary>
    /// Only camera slot 0 is filled; the other slots stay null until set directly.
    /// </summary>
    public RtReference(WhiteReference? whiteReference, DarkReference? darkReference, DarkReferenceAfter? darkReferenceAfter = null, DarkReferenceWr? darkReferenceWr = null)
    {
        WhiteReference[0] = whiteReference;
        DarkReference[0] = darkReference;
        DarkReferenceAfter[0] = darkReferenceAfter;
        DarkReferenceWr[0] = darkReferenceWr;
    }

    public RtReference(Measurement measurement) : this(measurement.WhiteReference,
        measurement.DarkReference,
        measurement.DarkReferenceAfter,
        measurement.DarkReferenceWr)
    {
        // Fall back to the integration time in the header description when the meta-properties lack it
        var integrationTime = measurement.MetaDataProperties.IntegrationTime();
        // A zero integration time is treated the same as a missing one, so the header description
        // value replaces it.
        if (integrationTime == null || integrationTime.Value == 0)
        {
            var desc = measurement.RawFile.ReadHeader().GetDescriptionData();
            if (desc != null)
                integrationTime = desc.IntegrationTime;
        }
        MeasurementIntegrationTime = new IntegrationTime.IntegrationTimes(integrationTime);

        // The header is read a second time here rather than reusing the one read for the
        // description, which may be skipped.
        MeasurementFrameCount = measurement.RawFile.ReadHeader().FrameCount;
        BinaryHeader[0] = measurement.ZalneTiaHeader;
    }

    /// <summary>
    /// Gets the white reference.
    /// </summary>
    /// <param name="cameraId"></param>
    /// <returns></returns>
    public WhiteReference? GetWhiteReference(int? cameraId = 0)
    {
        // A null camera id maps to slot 0 through GetValueOrDefault.
        return WhiteReference[cameraId.GetValueOrDefault()];
    }

    /// <summary>
    /// Gets the dark reference.
    /// </summary>
    /// <param name="cameraId"></param>
    /// <returns></returns>
    public DarkReference? GetDarkReference(int? cameraId = 0)
    {
        return DarkReference[cameraId.GetValueOrDefault()];
    }

    /// <summary>
    /// Gets the dark reference after.
    /// </summary>
    /// <param name="cameraId"></param>
    /// <returns></returns>
    public DarkReference? GetDarkReferenceAfter(int? cameraId = 0)
    {
        return DarkReferenceAfter[cameraId.GetValueOrDefault()];
    }

    /// <summary>
    /// Gets the dark reference of the white reference.
    /// </summary>
    /// <param name="cameraId"></param>
    /// <returns></returns>
    public DarkReference? GetDarkReferenceWr(int? cameraId = 0)
    {
        return DarkReferenceWr[cameraId.GetValueOrDefault()];
    }

    /// <summary>
    /// Gets the reference type.
    /// </summary>
    /// <param name="cameraId"></param>
    /// <returns></returns>
    public RtFramePredictor.ReferenceTypeEnum GetReferenceType(int? cameraId = 0)
    {
        // Only the white and main dark slots decide the type; the after and white-reference darks
        // are ignored.
        var whiteReference = GetWhiteReference(cameraId) != null;
        var darkReference = GetDarkReference(cameraId) != null;

        if (whiteReference && darkReference)
        {
            return RtFramePredictor.ReferenceTypeEnum.Both;
        }

        if (whiteReference)
        {
            return RtFramePredictor.ReferenceTypeEnum.OnlyWhite;
        }

        if (darkReference)
        {
            return RtFramePredictor.ReferenceTypeEnum.OnlyDark;
        }

        return RtFramePredictor.ReferenceTypeEnum.None;
    }

    // Since we want to be able to perform new measurements using previous references, we need some kind of validation here
    // This function verifies if we can use what is in the reference capsule to do a spectral correction
    public void ValidateReferences(int? cameraId, RtFramePredictor.ReferenceTypeEnum referenceType)
    {
        // Requesting no references always passes, even when every slot is empty.
        if(referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.None)) return;
        var white = GetWhiteReference(cameraId) != null;
        var dark = GetDarkReference(cameraId) != null;

        // When both are missing, the combined error wins over the specific white or dark error.
        if (!dark && !white)
            throw new CodedException(CodedMessage.MissingReferences.AddCameraId(cameraId), null, LogType.Error);
        else if (UsingWhite(referenceType) && !white)
            throw new CodedException(CodedMessage.MissingWhiteReference.AddCameraId(cameraId), null, LogType.Error);
        else if (UsingDark(referenceType) && !dark)
            throw new CodedException(CodedMessage.MissingDarkReference.AddCameraId(cameraId), null, LogType.Error);
    }

    public static bool UsingWhite(RtFramePredictor.ReferenceTypeEnum referenceType)
    {
        return referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.Both) ||
               referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.OnlyWhite);
    }
    public static bool UsingDark(RtFramePredictor.ReferenceTypeEnum referenceType)
    {
        return referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.Both) ||
               referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.OnlyDark);
    }

    public void Clear(int cameraId)
    {
        WhiteReference[cameraId] = null;
        DarkReference[cameraId] = null;
        DarkReferenceAfter[cameraId] = null;
        DarkReferenceWr[cameraId] = null;
        BinaryHeader[cameraId] = null;
    }

    /// <summary>
    /// Clears every camera's references of the kinds the given type does not use; BinaryHeader is
    /// left untouched.
    /// </summary>
    public void Clear(RtFramePredictor.ReferenceTypeEnum referenceType)
    {
        if(!UsingWhite(referenceType))
            Array.Clear(WhiteReference);
        if (!UsingDark(referenceType))
        {
            Array.Clear(DarkReference);
            Array.Clear(DarkReferenceAfter);
            Array.Clear(DarkReferenceWr);
        }
    }

    /// <summary>
    /// Builds a reference for camera 0 only, holding just the averaged frame of each source
    /// reference cut to the pixel columns [pixelStart, pixelEnd).
    /// </summary>
    public static RtReference CreateCroppedReference(Measurement measurement,
                                                 int pixelStart,
                                                 int pixelEnd)
    {
        // Reading the full reference first keeps the header-based integration time fallback from
        // the measurement constructor.
        var source = new RtReference(measurement);

        var result = new RtReference
        {
            MeasurementIntegrationTime = source.MeasurementIntegrationTime,
            MeasurementFrameCount = source.MeasurementFrameCount,
            MultiCameraMode = source.MultiCameraMode
        };
        result.BinaryHeader[0] = source.BinaryHeader[0];

        var white0 = source.GetWhiteReference();
        if (white0 != null)
        {
            // crop the white average
            var cropped = CropAverageFrame(white0.Average(), pixelStart, pixelEnd);

            // The cropped white keeps the original ZalneTiaHeader, so its header still describes the
            // uncropped width.
            var wrCropped = new WhiteReference([cropped], white0.ZalneTiaHeader);
            
            // copy Dark contributors if present (1 frame each)
            if (white0.Dark != null)
                wrCropped.Dark = new DarkReference([
                    CropAverageFrame(white0.Dark.Average(), pixelStart, pixelEnd)
                ]);
            if (white0.Intensity != null)
                wrCropped.Intensity = new WhiteReference([
                    CropAverageFrame(white0.Intensity.Average(), pixelStart, pixelEnd)
                ], white0.Intensity.ZalneTiaHeader);

            result.WhiteReference[0] = wrCropped;
            // The cropped frame is stored as the average too, so the averaging step is not redone
            // on the cut data.
            result.AverageWhiteReference[0] = cropped;
        }
        
        // --- DARK ---
        var dark0 = source.GetDarkReference();
        if (dark0 != null)
        {
            var dark0Cropped = CropAverageFrame(dark0.Average(), pixelStart, pixelEnd);
            result.DarkReference[0] = new DarkReference([
                dark0Cropped
            ]);
            result.AverageDarkReference[0] = dark0Cropped;
        }

        // --- DARK AFTER ---
        var darkAfter0 = source.GetDarkReferenceAfter();
        if (darkAfter0 != null)
            result.DarkReferenceAfter[0] = new DarkReferenceAfter([
                CropAverageFrame(darkAfter0.Average(), pixelStart, pixelEnd)
            ]);

        // --- DARK WR ---
        var darkWr0 = source.GetDarkReferenceWr();
        if (darkWr0 != null)
            result.DarkReferenceWr[0] = new DarkReferenceWr([
                CropAverageFrame(darkWr0.Average(), pixelStart, pixelEnd)
            ]);

        return result;

        static FloatFrame CropAverageFrame(AverageFrame src, int pixelStart, int pixelEnd)
        {
            var len = src.Rows.Value;
            var origWidth = src.Columns.Value;
            // pixelEnd is exclusive; for example pixelStart 100 and pixelEnd 300 keep 200 columns
            // per row.
            var newWidth = pixelEnd - pixelStart;

            var dest = (FloatFrame)RawHelper.CreateFrame(DataSize.FLOAT32, src.Rows, new LineWidth(newWidth), src.BandNames);

            var srcSpan = src.OrigLine.AsSpan();
            var dstSpan = dest.OrigLine.AsSpan();

            for (int row = 0; row < len; row++)
            {
                // Rows are laid out one after another, so row r starts at r * origWidth in the
                // source and r * newWidth in the result.
                srcSpan.Slice(row * origWidth + pixelStart, newWidth)
                       .CopyTo(dstSpan.Slice(row * newWidth, newWidth));
            }

            return dest;
        }
    }
}
