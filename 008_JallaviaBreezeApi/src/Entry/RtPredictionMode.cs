using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Jallavia.Breeze.Client.Core;

namespace Jallavia.Breeze.Api.Entry
{
    using Settings = Jallavia.Breeze.Client.Core.Settings;

    /// <summary>
    /// There are currently 3 prediction modes:
    /// 1. Prediction of each scanned line independently (i.e. spectral resolution is used for spatial resolution resulting in rectangular image pixels - this mode is valuable primarily for simple visualization or pixel-to-pixel operations where spatial shape is irrelevant - this mode cannot use spatial context like features or convolutions). 
    /// 2. 2D prediction based on a chunk of neighboring lines (like in mode 1, but with larger chunks so it is possible to use spatial features and convolutions). 
    /// 3. 2D prediction of each pixel independently (as in mode 1) but where optical flow (heuristic) is used on a larger chunk of images in order to track result between lines. This mode is for instance used when using conveyors where we would like reult predicted as individual square pixels with correct shape and mapping to camera pixels. 
    /// </summary>
    public class RtPredictionMode
    {
        /// <summary>
        /// Setup stays null for any mode other than the three handled, so CreateSettings would
        /// throw.
        /// </summary>
        public RtPredictionMode(RtPredictionModeType rtPredictionModeType)
        {
            Mode = rtPredictionModeType;
            if (Mode.Equals(RtPredictionModeType.Normal))
            {
                Setup = new NormalModeSetup();
            }
            else if (Mode.Equals(RtPredictionModeType.ObjectToPixelsPipeline))
            {
                Setup = new ObjectToPixelsPipelineSetup();
            }
            else if (Mode.Equals(RtPredictionModeType.Rgb))
            {
                Setup = new RgbModeSetup();
            }
        }

        public RtPredictionMode(XmlNode node)
        {
            // A missing node falls back to Normal mode with default setup.
            if (node != null)
            {
                // Unknown text parses to Normal, so bad stored values never throw here.
                Mode = ParseMode(node.InnerText);
                if (Mode.Equals(RtPredictionModeType.Normal))
                {
                    Setup = new NormalModeSetup(node);
                }
                else if (Mode.Equals(RtPredictionModeType.ObjectToPixelsPipeline))
                {
                    Setup = new ObjectToPixelsPipelineSetup(node);
                }
                else if (Mode.Equals(RtPredictionModeType.Rgb))
                {
                    Setup = new RgbModeSetup(node);
                }
            }
            else
            {
                Mode = RtPredictionModeType.Normal;
                Setup = new NormalModeSetup();
            }
        }

        public void Save(XmlElement element)
        {
            // The mode is written as element text and setup values as attributes, as the XmlNode
            // constructor reads them.
            var node = element.AddElement("predictionMode", Mode.ToString());
            Setup?.Save(node);
        }

        public RtPredictionModeType Mode { get; }

        public IPredictionSetup Setup { get; }

        public interface IPredictionSetup
        {
            int Chunks { get; }

            void Save(XmlElement node);
            Settings CreateSettings(RtPredictionModeType Mode);
        }

        public static RtPredictionModeType ParseMode(string text)
        {
            foreach (RtPredictionModeType mode in Enum.GetValues<RtPredictionModeType>())
            {
                // Case-insensitive match against enum names, so "RGB" and "rgb" both select Rgb.
                if (mode.ToString().Equals(text, StringComparison.CurrentCultureIgnoreCase))
                {
                    return mode;
                }
            }
            return RtPredictionModeType.Normal;
        }

        public Settings CreateSettings()
        {
            return Setup.CreateSettings(Mode);
        }

        public class NormalModeSetup : IPredictionSetup
        {
            public NormalModeSetup()
            {
                // DefaultChunks is virtual and called from the constructor, so subclasses get
                // their own default: 5 for the pipeline, 1 otherwise.
                Chunks = DefaultChunks();
            }

            protected virtual int DefaultChunks()
            {
                return 1;
            }

            public NormalModeSetup(XmlNode node)
            {
                // The default applies only when the "chunks" attribute is absent.
                Chunks = node.GetIntAttribute("chunks", DefaultChunks());
            }

            public virtual void Save(XmlElement element)
            {
                element.SetAttribute("chunks", Chunks.ToString());
            }

            /// <summary>
            /// Getter-only, so only constructors can set it; the initializer is replaced at once.
            /// </summary>
            public int Chunks { get; } = 1;

            public virtual int BufferSize { get; } = 1;

            public virtual int LineBinning { get; } = 1;

            public Settings CreateSettings(RtPredictionModeType Mode)
            {
                return new Settings
                {
                    PredictionMode = Mode,
                    Chunks = Chunks,
                    BufferSize = BufferSize,
                    LineBinning = LineBinning,
                    BlendBackground = Mode == RtPredictionModeType.Rgb ? ((RgbModeSetup)this).Blend : false
                };
            }
        }

        public class ObjectToPixelsPipelineSetup : NormalModeSetup
        {
            /// <summary>
            /// The pipeline buffers lines by default; the base uses 1.
            /// </summary>
            public override int BufferSize { get; } = 20;
            public override int LineBinning { get; } = 1;

            public ObjectToPixelsPipelineSetup()
            {
            }

            public ObjectToPixelsPipelineSetup(XmlNode node) : base(node)
            {
                // Assigning a getter-only override here sets this class's backing field, which is
                // the one the base reads.
                BufferSize = node.GetIntAttribute("bufferSize", 20);
                LineBinning = node.GetIntAttribute("lineBinning", 1);
            }

            public override void Save(XmlElement element)
            {
                base.Save(element);
                element.SetAttribute("bufferSize", BufferSize.ToString());
                element.SetAttribute("lineBinning", LineBinning.ToString());
            }

            protected override int DefaultChunks()
            {
                return 5;
            }
        }


        public class RgbModeSetup : NormalModeSetup
        {
            /// <summary>
            /// Blends by default, both when built in code and when the attribute is missing.
            /// </summary>
            public bool Blend { get; } = true;

            public RgbModeSetup()
            {
            }

            public RgbModeSetup(XmlNode node) : base(node)
            {
                Blend = node.GetBoolAttribute("blendBackground", true);
            }

            public override void Save(XmlElement element)
            {
                base.Save(element);
                element.SetAttribute("blendBackground", Blend.ToString());
            }
        }
    }
}
