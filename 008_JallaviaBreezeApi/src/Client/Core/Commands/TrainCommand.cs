namespace Jallavia.Breeze.Client.Core.Commands
{
    /// <summary>
    /// A client's request to train a model from a data file.
    /// </summary>
    public class TrainCommand
    {
        public string DataFile { get; set; }
        public string TestDataFile { get; set; }
        public string ModelFilePath { get; set; }

        /// <summary>
        /// Model type name (e.g. classification or regression).
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Trainer to use, or "Auto" to search.
        /// </summary>
        public string Method { get; set; } = "Auto";

        public string Metric { get; set; }
        public int NumberOfClusters { get; set; }
        public int TopK { get; set; }
        public uint NumberOfFolds { get; set; }
        public bool ValidateAllExperiments { get; set; }

        /// <summary>
        /// Longest search time in seconds.
        /// </summary>
        public int Time { get; set; }
    }
}
