/*
 * Bundles one batch of frame stacks with the measurement, camera, motors, reference handler, and
 * the white and dark references for one camera. The constructor picks each reference from the
 * per-camera collections by the camera's id, using index 0 when no camera is given, and takes the
 * multi-camera mode from the references. CleanUp releases what the bundle holds and then drops
 * every reference to it.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.References;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using DarkReference = Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference;

namespace Jallavia.Breeze.Api.RealTime;

public partial class RtFramesAndRefs
{
    public RtFrameStackList Frames { get; private set; }
    public Measurement Measurement { get; private set; }
    public float[] RootSpectrum { get; set; }
    public WhiteReference WhiteReference { get; private set; }
    public DarkReference DarkReference { get; private set; }
    public FloatFrame AverageDarkReference { get; private set; }
    public FloatFrame AverageWhiteReference { get; private set; }
    public MultiCamera.MultiCamera.MultiCameraMode MultiCameraMode { get; }
    public ICamera Camera { get; private set; }
    public InitializedMotors Motors { get; private set; }
    public ReferenceHandler ReferenceHandler { get; private set; }
    public MetaDataProperties MetaDataProperties { get; }
    public IBreezeProgress ProgressManager { get; set; }

    /// <summary>
    /// Camera id 2 selects the white, dark and averaged references at index 2; a null camera
    /// selects index 0 for all four.
    /// </summary>
    public RtFramesAndRefs(RtFrameStackList frameStackList, Jallavia.Breeze.Api.Util.References.RtReference references, Measurement measurement = null, ICamera camera = null, InitializedMotors motors = null, ReferenceHandler referenceHandler = null)
        : this(frameStackList, references.WhiteReference[camera?.CameraId ?? 0], references.DarkReference[camera?.CameraId ?? 0], measurement, camera, motors, referenceHandler)
    {
        MultiCameraMode = references.MultiCameraMode;
        AverageDarkReference = references.AverageDarkReference[camera?.CameraId ?? 0];
        AverageWhiteReference = references.AverageWhiteReference[camera?.CameraId ?? 0];
    }

    /// <summary>
    /// steps is passed to ReleaseFrameStacks. With clearReferences false, the white and dark
    /// references are detached without being cleaned up. Frames and the measurement are cleaned up
    /// whenever present, and the camera, motors and handler are always set to null.
    /// </summary>
    public void CleanUp(bool clearReferences = true, int steps = 1)
    {
        if (Frames != null)
        {
            Frames.ReleaseFrameStacks(steps);
            Frames = null;
        }

        if (WhiteReference != null && clearReferences)
        {
            WhiteReference.CleanUp();
        }
        WhiteReference = null;

        if (DarkReference != null & clearReferences)
        {
            DarkReference.CleanUp();
        }
        DarkReference = null;

        if (Measurement != null)
        {
            Measurement.CleanUp();
            Measurement = null;
        }

        Camera = null;
        Motors = null;
        ReferenceHandler = null;
    }
}
