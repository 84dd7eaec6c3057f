namespace Jallavia.Breeze.Client.Core.Commands
{
    /// <summary>
    /// A client's request to load a workflow for prediction, with how to measure and what to save.
    /// </summary>
    public class LoadWorkflowCommand
    {
        /// <summary>
        /// Folder to save measurements to; when set, all bands are kept and raw data is saved.
        /// </summary>
        public string GroupFolder { get; set; }

        public string MeasurementName { get; set; }

        public bool SaveData { get; set; }

        /// <summary>
        /// Crop saved measurements to the found objects.
        /// </summary>
        public bool Crop { get; set; }

        /// <summary>
        /// Frames per measurement, one per camera separated by ';' (0: no end).
        /// </summary>
        public string FrameCounts { get; set; }

        /// <summary>
        /// Null keeps the camera's choice; false predicts without references.
        /// </summary>
        public bool? UseReferences { get; set; }

        /// <summary>
        /// Which references to use ("none", "both", ...), when UseReferences is true.
        /// </summary>
        public string ReferenceType { get; set; }

        public bool ForceMeasurementEnd { get; set; }
    }
}
