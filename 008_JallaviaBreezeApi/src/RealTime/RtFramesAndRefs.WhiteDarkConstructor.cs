using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using DarkReference = Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference;

namespace Jallavia.Breeze.Api.RealTime;

public partial class RtFramesAndRefs
{
    /// <summary>
    /// The frames of one measurement with the references to convert them; the metadata is the
    /// measurement's, or a new set when there is no measurement.
    /// </summary>
    public RtFramesAndRefs(RtFrameStackList frameStackList, WhiteReference whiteReference, DarkReference darkReference,
        Measurement measurement = null, ICamera camera = null, InitializedMotors motors = null, ReferenceHandler referenceHandler = null)
    {
        Frames = frameStackList;
        WhiteReference = whiteReference;
        DarkReference = darkReference;
        Measurement = measurement;
        Camera = camera;
        Motors = motors;
        ReferenceHandler = referenceHandler;
        MetaDataProperties = measurement?.MetaDataProperties ?? new MetaDataProperties();
    }
}
