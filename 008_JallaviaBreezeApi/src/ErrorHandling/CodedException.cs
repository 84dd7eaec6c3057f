namespace Jallavia.Breeze.Api.ErrorHandling
{
    public partial class CodedException : Exception
    {
        /// <summary>
        /// Holds a copy of the base message, so overriding the text never changes the shared static
        /// instance.
        /// </summary>
        public CodedMessage CodedMessage { get; }

        public LogType Type { get; }

        public CodedException(CodedMessage codedMessage, Exception innerException = null, LogType type = LogType.Error)
            : base(codedMessage.ToString(), innerException)
        {
            CodedMessage = new CodedMessage(codedMessage, codedMessage.Message);
            Type = type;
        }

        public CodedException(string message)
            : this(new CodedMessage(CodedMessage.GeneralError, message), null, LogType.Error)
        {
        }

        /// <summary>
        /// Appends " CameraID=&lt;id&gt;" to the text, e.g. "Lens lost CameraID=2".
        /// </summary>
        public CodedException(string message, int cameraId)
            : this(new CodedMessage(CodedMessage.GeneralError, message).AddCameraId(cameraId), null, LogType.Error)
        {
        }

        /// <summary>
        /// Reuses the base text as the override, giving a fresh copy that AddCameraId can change
        /// without touching the static.
        /// </summary>
        public CodedException(CodedMessage baseCodedMessage, LogType logType)
            : this(baseCodedMessage, baseCodedMessage.Message, null, logType)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CodedException"/> class.
        /// </summary>
        /// <param name="baseCodedMessage">Baes coded message</param>
        /// <param name="overrideMessage">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference (Nothing in Visual Basic) if no inner exception is specified.</param>
        public CodedException(CodedMessage baseCodedMessage, string overrideMessage, Exception innerException = null, LogType type = LogType.Error)
            : this(new CodedMessage(baseCodedMessage, overrideMessage), innerException, type)
        {
        }
    }
}
