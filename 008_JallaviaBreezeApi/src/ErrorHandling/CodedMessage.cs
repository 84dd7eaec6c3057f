/*
 * Catalog of named numeric codes, each a static CodedMessage with optional default text and a
 * stack-trace flag. Codes are grouped by thousands: 1000s, 2000s, 3000s (with camera-specific
 * sub-ranges from 3100 upward), 4000s, 5000s for progress, and 6000s for events. The private
 * constructor limits base messages to these static entries. Callers get variants through the
 * public constructor, which keeps Name, Code and AddStackTrace but replaces Message. ToString
 * renders "Name (Code)" followed by ": Message" when there is text.
 */
namespace Jallavia.Breeze.Api.ErrorHandling
{
    public class CodedMessage
    {
        /// <summary>
        /// Private, so the static fields are the only base messages. Message defaults to null,
        /// which makes ToString print just "Name (Code)".
        /// </summary>
        private CodedMessage(string name, int code, string message = null, bool addStackTrace = false)
        {
            Name = name;
            Code = code;
            Message = message;
            AddStackTrace = addStackTrace;
        }

        /// <summary>
        /// Builds a new instance instead of editing the base, so later Message changes such as
        /// AddCameraId affect only the copy and not the shared static entry. The override replaces
        /// the base text even when it is null.
        /// </summary>
        public CodedMessage(CodedMessage baseCodedMessage, string overrideMessage)
            : this(baseCodedMessage.Name, baseCodedMessage.Code, overrideMessage, baseCodedMessage.AddStackTrace)
        {
        }

        /// <summary>
        /// Without a third argument there is no default text; for example,
        /// GeneralCommandError.ToString() gives "GeneralCommandError (1000)".
        /// </summary>
        public static readonly CodedMessage GeneralCommandError = new CodedMessage(nameof(GeneralCommandError), 1000);
        public static readonly CodedMessage InvalidLicense = new CodedMessage(nameof(InvalidLicense), 1002);
        /// <summary>
        /// With default text, ToString gives "MissingReferences (1003): References are not set".
        /// </summary>
        public static readonly CodedMessage MissingReferences = new CodedMessage(nameof(MissingReferences), 1003, "References are not set");
        public static readonly CodedMessage MissingDarkReference = new CodedMessage(nameof(MissingDarkReference), 1004, "Dark reference is not set");
        public static readonly CodedMessage MissingWhiteReference = new CodedMessage(nameof(MissingWhiteReference), 1005, "White reference is not set");
        public static readonly CodedMessage InvalidDarkReference = new CodedMessage(nameof(InvalidDarkReference), 1006);
        public static readonly CodedMessage InvalidWhiteReference = new CodedMessage(nameof(InvalidWhiteReference), 1007);
        public static readonly CodedMessage MissingDarkReferenceFile = new CodedMessage(nameof(MissingDarkReferenceFile), 1008);
        public static readonly CodedMessage CameraNotStable = new CodedMessage(nameof(CameraNotStable), 1009, "Camera not stable");
        public static readonly CodedMessage WorkflowNotLoaded = new CodedMessage(nameof(WorkflowNotLoaded), 1010, "Workflow not loaded");

        /// <summary>
        /// The 2000 range holds entries with no default text.
        /// </summary>
        public static readonly CodedMessage BreezeRuntimeStarted = new CodedMessage(nameof(BreezeRuntimeStarted), 2000);
        public static readonly CodedMessage DarkReferenceOutdated = new CodedMessage(nameof(DarkReferenceOutdated), 2001);
        public static readonly CodedMessage WhiteReferenceOutdated = new CodedMessage(nameof(WhiteReferenceOutdated), 2002);
        public static readonly CodedMessage WorkflowListChanged = new CodedMessage(nameof(WorkflowListChanged), 2003);
        public static readonly CodedMessage WorkflowLoaded = new CodedMessage(nameof(WorkflowLoaded), 2004);

        /// <summary>
        /// Name comes from nameof, so for these entries it matches the field name exactly.
        /// </summary>
        public static readonly CodedMessage GeneralError = new CodedMessage(nameof(GeneralError), 3000);
        /// <summary>
        /// This is the only entry created with AddStackTrace set to true.
        /// </summary>
        public static readonly CodedMessage UnknownError = new CodedMessage(nameof(UnknownError), 3001, null, true);
        /// <summary>
        /// Name has a trailing space, so ToString gives "CameraErrorCode  (3002)" with two spaces
        /// before the parenthesis.
        /// </summary>
        public static readonly CodedMessage CameraErrorCode = new CodedMessage(nameof(CameraErrorCode) + " ", 3002);
        public static readonly CodedMessage FrameQueueOverflow = new CodedMessage(nameof(FrameQueueOverflow), 3003);
        public static readonly CodedMessage ParameterError = new CodedMessage(nameof(ParameterError), 3004);
        /// <summary>
        /// Name here also ends with a trailing space.
        /// </summary>
        public static readonly CodedMessage InitializeParameterErrorCode = new CodedMessage(nameof(InitializeParameterErrorCode) + " ", 3005);
        /// <summary>
        /// Name is a literal that differs from the field name and ends with a space. The default
        /// text is used when no override is given.
        /// </summary>
        public static readonly CodedMessage TooFewFeatureMatches = new CodedMessage("TooFewFeatureMatchesErrorCode ", 3006, "Not enough feature matches detected");
        public static readonly CodedMessage ValueExceedsThresholdError = new CodedMessage(nameof(ValueExceedsThresholdError), 3007);
        /// <summary>
        /// The default text contains "\n\n", so the rendered message spans several lines.
        /// </summary>
        public static readonly CodedMessage NotEnoughSamplesForTraining = new CodedMessage(nameof(NotEnoughSamplesForTraining), 3008, "Not enough samples for creating the requested type of model. \n\nTry adding more samples (using Grid and Insets or similar method) or changing model type.");
        public static readonly CodedMessage PropertiesError = new CodedMessage(nameof(PropertiesError), 3009);
        /// <summary>
        /// Name is a literal that differs from the field name, so lookups by Name must use
        /// "SendQueueOverflowError".
        /// </summary>
        public static readonly CodedMessage SendQueueOverflow = new CodedMessage("SendQueueOverflowError", 3010);
        public static readonly CodedMessage ModelError = new CodedMessage(nameof(ModelError), 3011);
        public static readonly CodedMessage StartCameraProcessError = new CodedMessage(nameof(StartCameraProcessError), 3012);
        public static readonly CodedMessage PythonError = new CodedMessage(nameof(PythonError), 3013);
        public static readonly CodedMessage OutOfMemory = new CodedMessage(nameof(OutOfMemory), 3014);

        /// <summary>
        /// From here, codes are in vendor-specific sub-ranges starting at 3100, 3200, 3250 and
        /// upward through 3800.
        /// </summary>
        public static readonly CodedMessage PhotonFocusError = new CodedMessage(nameof(PhotonFocusError), 3100);
        /// <summary>
        /// Name is a literal that differs from the field name.
        /// </summary>
        public static readonly CodedMessage PhotonFocusNoCameraError = new CodedMessage("PhotonFocusNoCamerasError", 3101);
        public static readonly CodedMessage PhotonFocusGevError = new CodedMessage(nameof(PhotonFocusGevError), 3102);
        public static readonly CodedMessage PhotonFocusNoAddressesError = new CodedMessage(nameof(PhotonFocusNoAddressesError), 3103);
        /// <summary>
        /// Name is a literal that differs from the field name.
        /// </summary>
        public static readonly CodedMessage PhotonFocusSpatialRoiError = new CodedMessage("PhotonFocusSpatialRoi", 3104);
        public static readonly CodedMessage VimbaError = new CodedMessage(nameof(VimbaError), 3200);
        public static readonly CodedMessage BaslerError = new CodedMessage(nameof(BaslerError), 3250);
        public static readonly CodedMessage IDSError = new CodedMessage(nameof(IDSError), 3300);
        public static readonly CodedMessage QtechnologyError = new CodedMessage(nameof(QtechnologyError), 3400);
        public static readonly CodedMessage ZalneTiaError = new CodedMessage(nameof(ZalneTiaError), 3500);
        /// <summary>
        /// Name is a literal that differs from the field name.
        /// </summary>
        public static readonly CodedMessage ZalneTiaSdkError = new CodedMessage("ZalneTiaSDKError", 3505);
        /// <summary>
        /// Name is a literal that differs from the field name.
        /// </summary>
        public static readonly CodedMessage ZalneTiaPpSdkError = new CodedMessage("ZalneTiaPostProcessingSDKError", 3506);
        public static readonly CodedMessage ZalneTiaTelopsError = new CodedMessage(nameof(ZalneTiaTelopsError), 3550);
        public static readonly CodedMessage ZalneTiaTelopsFatalError = new CodedMessage(nameof(ZalneTiaTelopsFatalError), 3551);
        public static readonly CodedMessage ZennoriaError = new CodedMessage(nameof(ZennoriaError), 3600);
        public static readonly CodedMessage DorvolorError = new CodedMessage(nameof(DorvolorError), 3700);
        public static readonly CodedMessage TeledyneError = new CodedMessage(nameof(TeledyneError), 3800);

        public static readonly CodedMessage PredictionObject = new CodedMessage(nameof(PredictionObject), 4000);

        public static readonly CodedMessage Measurement = new CodedMessage(nameof(Measurement), 4500);
        /// <summary>
        /// The only 4000-range entry with default text.
        /// </summary>
        public static readonly CodedMessage GeoParentMustBeDepth = new CodedMessage(nameof(GeoParentMustBeDepth), 4501, "Parent segmentation must be Depth registration");

        /// <summary>
        /// The 5000 range runs from 5000 to 5007. Only ProgressAborted has default text.
        /// </summary>
        public static readonly CodedMessage ProgressIncStep = new CodedMessage(nameof(ProgressIncStep), 5000);
        public static readonly CodedMessage ProgressIncStepGroup = new CodedMessage(nameof(ProgressIncStepGroup), 5001);
        public static readonly CodedMessage ProgressInfoText = new CodedMessage(nameof(ProgressInfoText), 5002);
        public static readonly CodedMessage ProgressSetMaximumAndReset = new CodedMessage(nameof(ProgressSetMaximumAndReset), 5003);
        public static readonly CodedMessage ProgressIndeterminate = new CodedMessage(nameof(ProgressIndeterminate), 5004);
        public static readonly CodedMessage ProgressAborted = new CodedMessage(nameof(ProgressAborted), 5005, "Operation aborted");
        public static readonly CodedMessage ProgressComplete = new CodedMessage(nameof(ProgressComplete), 5006);
        public static readonly CodedMessage ProgressSetMaximumAndResetGroup = new CodedMessage(nameof(ProgressSetMaximumAndResetGroup), 5007);

        /// <summary>
        /// The 6000 range runs from 6000 to 6003, with no default text.
        /// </summary>
        public static readonly CodedMessage Ping = new CodedMessage(nameof(Ping), 6000);
        public static readonly CodedMessage InitializationEvent = new CodedMessage(nameof(InitializationEvent), 6001);
        public static readonly CodedMessage MotorRuntimeEvent = new CodedMessage(nameof(MotorRuntimeEvent), 6002);
        public static readonly CodedMessage CameraRuntimeEvent = new CodedMessage(nameof(CameraRuntimeEvent), 6003);

        /// <summary>
        /// Appends " CameraID=&lt;id&gt;" at most once; for example, message "x" with id 2 becomes
        /// "x CameraID=2". A null id, or a message already containing "CameraID=", leaves it
        /// unchanged. It mutates this instance and returns it for chaining, and Message must be
        /// non-null whenever an id is given.
        /// </summary>
        public CodedMessage AddCameraId(int? cameraId)
        {
            if (cameraId.HasValue)
            {
                if (!Message.Contains("CameraID="))
                {
                    Message += " CameraID=" + cameraId.Value;
                }
            }
            return this;
        }

        public string Name { get; }

        public int Code { get; }

        /// <summary>
        /// Settable so AddCameraId can extend the text in place.
        /// </summary>
        public string Message { get; set; }

        public bool AddStackTrace { get; }

        public override string ToString()
        {
            // The message part is dropped when null or empty; for example, ParameterError with
            // message "bad" gives "ParameterError (3004): bad".
            return $"{Name} ({Code}){(string.IsNullOrEmpty(Message) ? "" : ": " + Message)}";
        }
    }
}
