using Jallavia.Breeze.Api.Entry;

namespace Jallavia.Breeze.Client.Core
{
    /// <summary>
    /// Prediction settings of a loaded workflow as sent to clients.
    /// </summary>
    public class Settings
    {
        public RtPredictionModeType PredictionMode { get; set; }
        public int Chunks { get; set; }
        public int BufferSize { get; set; }
        public int LineBinning { get; set; }
        public bool BlendBackground { get; set; }
    }
}
