/*
 * Carries the settings for a workflow run: geometry, bands, reference handling, camera, motors,
 * frame counts and calibration values. The camera constructor chains through a constructor that
 * reads width, height, band names, RGB bands and max signal from the camera, then applies the
 * command's options. The measurement constructor chains to the defaults constructor and then takes
 * geometry from the first measurement's raw header. UseReferences, GetConvertTo and the KeepFrames
 * checks derive run decisions from these values.
 */
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using System.Collections.Generic;

namespace Jallavia.Breeze.Api.Entry.Workflows;

public class WorkflowInfo : System.IDisposable
{
    /// <summary>
    /// A null value means continuous acquisition, as FrameCountContinuously shows.
    /// </summary>
    public int[] FrameCounts { get; set; }
    public FieldOfView FieldOfView { get; } = new(0);
    public bool Crop { get; }
    public LineWidth LineWidth { get; } = new(0);
    public BandCount BandCount { get; init; }
    public BandNames BandNames { get; set; }
    public RgbBands RgbBands { get; init; }
    public RgbBands OptimizerRgbBands { get; set; }
    public IRawFile.ImageOption ImageOption { get; set; } = IRawFile.ImageOption.UNKNOWN;
    public MaxSignal MaxSignal { get; set; }
    public bool IncludeAllBands { get; set; }
    public RtFramePredictor.ReferenceTypeEnum ReferenceType { get; }
    public bool SaveRaw { get; }
    public bool CalcRoot { get; set; }
    public string Source { get; set; }
    public ICamera Camera { get; set; }
    public InitializedMotors Motors { get; }
    public LoadWorkflowCommand Command { get; }
    public List<Measurement> Measurements { get; set; }
    public int BaseLineOffset { get; set; }
    public int NumberOfThreads { get; set; }
    public int EvaluateWorkerQueueCapacity { get; set; }
    public float[,] TemperatureAdjustment { get; }

    public WorkflowInfo(ICamera camera, LoadWorkflowCommand command, InitializedMotors motors = null) : 
        this(camera.HasReference, new FieldOfView(camera.FieldOfView), camera)
    {
        Camera = camera;
        Motors = motors;
        Command = command;
        // A set group folder turns on all three flags together; a null or empty one turns them
        // off.
        IncludeAllBands = SaveRaw = CalcRoot =
 !string.IsNullOrEmpty(command.GroupFolder);
 Crop = command.Crop;
 FrameCounts = FrameCount.Parse(command.FrameCounts);
 // When UseReferences is null, ReferenceType keeps the Both or None value derived from
 // camera.HasReference.
 if (command.UseReferences != null)
 {
     ReferenceType = command.UseReferences.Value
         ? RtFramePredictor.ParseReferenceType(command.ReferenceType)
         : RtFramePredictor.ReferenceTypeEnum.None;
 }
 if (command is LoadWorkflowCommandWithSource command1)
 {
     Source = command1.Source;
 }
 XRayData = camera.IsXrayCamera();
 if (Camera is IDynCalInterface dynCalCam)
 {
     // Dynamic-calibration cameras replace the default Absorbance conversion with Reflectance.
     ConvertTo = RtWorkflow.ReferenceConvertTo.Reflectance;
     DynCalEnable = dynCalCam.DynCalEnable;
     DynCalLines = dynCalCam.DynCalLines;
     DynCalThreshold = dynCalCam.DynCalThreshold;
     DynCalNbBlockSaved = dynCalCam.DynCalNbBlockSaved;
 }
 BaseLineOffset = Camera.BaseLineOffset;
 if (Camera is ITemperatureCamera tCam)
 {
     TemperatureAdjustment = tCam.TemperatureAdjustment;
     // Temperature cameras replace the 0.5 default difference.
     TemperatureDiff = tCam.TemperatureDiff;
 }

        // Built last because UseReferences, while this property is still null, reads the
        // ReferenceType and ConvertTo set above.
        MaxValueForVisualization = new MaxValueForVisualization(UseReferences, ReferenceType, MaxSignal, XRayData, RtWorkflow.ReferenceConvertTo.None);
        ForceMeasurementEnd = command.ForceMeasurementEnd;
    }
    /// <summary>
    /// Uses the band count's index bands as names and derives RGB bands from it with a null
    /// argument.
    /// </summary>
    public WorkflowInfo(bool useReferences, FieldOfView fieldOfView, LineWidth lineWidth, BandCount bandCount, MaxSignal maxSignal) : this(useReferences, fieldOfView, lineWidth, bandCount, bandCount.IndexBands, bandCount.RgbBands(null), maxSignal)
    {
    }
    public WorkflowInfo(bool useReferences, FieldOfView fieldOfView, ICamera camera) :
        this(useReferences, fieldOfView, new LineWidth(camera.ImageWidth), new BandCount(camera.ImageHeight), BandNames.FromCamera(camera), RgbBands.FromCamera(camera), new MaxSignal(camera.MaxSignal))
    {
        Camera = camera;
    }
    public WorkflowInfo(bool useReferences, FieldOfView fieldOfView, LineWidth lineWidth, BandCount bandCount, BandNames bandNames, RgbBands rgbBands, MaxSignal maxSignal)
    {
        // useReferences true gives Both, false gives None.
        ReferenceType = useReferences ? RtFramePredictor.ReferenceTypeEnum.Both : RtFramePredictor.ReferenceTypeEnum.None;
        FieldOfView = fieldOfView;
        LineWidth = lineWidth;
        BandCount = bandCount;
        BandNames = bandNames;
        RgbBands = rgbBands;
        MaxSignal = maxSignal;
    }
    public WorkflowInfo(List<Measurement> measurements, RgbBands rgbBands, MaxSignal maxSignal, bool includeAllBands = true, bool saveRaw = false, bool calcRoot = false, bool callActions = false, bool xRayData = false) : 
        this(MeasurementHelper.AnyMeasurementHasReferences(measurements), rgbBands, maxSignal, includeAllBands, saveRaw, calcRoot, callActions, true)
    {
            
        // Requires at least one measurement. References count as used if any measurement has them,
        // and geometry is then overwritten from the first one's header.
        var m = measurements[0];
        var rtWorkflow = m.Workflow;
        var properties = m.MetaDataProperties;
        var header = m.RawFile.ReadHeader();
        BandCount = header.BandCount;
        LineWidth = header.LineWidth;
        BandNames = header.BandNames;
        ImageOption = header.GetDescriptionData().ImageOption;
        this.Measurements = measurements;
        BaseLineOffset = properties.GetNumberInt("BaseLineOffset",0);
        ConvertTo =  rtWorkflow.ConvertTo;
        // xRayData is not forwarded by the chained call, so it is set here.
        XRayData = xRayData;
        MaxValueForVisualization = new MaxValueForVisualization(UseReferences, ReferenceType, maxSignal, xRayData, default, rtWorkflow.MaxSignalForReferences);
    }
    /// <summary>
    /// FieldOfView and LineWidth keep their zero initializers here, and Camera stays null, so
    /// CameraId is 0.
    /// </summary>
    public WorkflowInfo(RtFramePredictor.ReferenceTypeEnum referenceType = RtFramePredictor.ReferenceTypeEnum.Both, RgbBands rgbBands = null, MaxSignal maxSignal = null, bool includeAllBands = false, bool saveRaw = false, bool calcRoot = false, bool callActions = true, bool liveAverage = true)
    {
        ReferenceType = referenceType;
        RgbBands = rgbBands;
        MaxSignal = maxSignal;
        IncludeAllBands = includeAllBands;
        SaveRaw = saveRaw;
        CalcRoot = calcRoot;
        CallActions = callActions;
        LiveAverage = liveAverage;
    }
    
    public bool CallActions { get; set; } = true;
    public bool LiveAverage { get; set; } = true;
    public float TemperatureDiff { get; } = 0.5f;
    public RtWorkflow.ReferenceConvertTo ConvertTo { get; set; } = RtWorkflow.ReferenceConvertTo.Absorbance;

    public bool UseReferences
    {
        get
        {
            // For example, ReferenceType Both with ConvertTo None gives false, unless the
            // visualization limits already report reference use.
            if (MaxValueForVisualization is { UsingReferences: true })
                return true;
            return !ReferenceType.Equals(RtFramePredictor.ReferenceTypeEnum.None) && ConvertTo != RtWorkflow.ReferenceConvertTo.None;
        }
    }

    public bool UseAnalyseTree { get; set; } = true;
    /// <summary>
    /// Only the first frame count is checked.
    /// </summary>
    public bool FrameCountContinuously => FrameCounts == null || FrameCount.IsContinuously(FrameCounts[0]);
    public bool OnlyHolders { get; set; }
    public int CameraId => Camera?.CameraId ?? 0;
    public Tree.FunctionTree.AnalyseTree AnalyseTree { get; internal set; }
    public bool CloneAnalyseTree { get; set; }
    public bool ForceMeasurementEnd { get; set; }
    public bool IsApplyChanges { get; set; }

    public IMeasurementStrategy CreateMeasurementStrategy(RtWorkflow workflow, int index)
    {
        if (FrameCountContinuously)
        {
            return workflow.GetMeasurementStrategy(this, Crop);
        }
        // An out-of-range index falls back to 0: with counts {100, 200} and index 5, the run uses
        // 100 frames.
        if (index < 0 || index >= FrameCounts.Length)
        {
            index = 0;
        }
        return new ByLengthMeasurementStrategy(FrameCounts[index]);
    }

    public RtWorkflow.ReferenceConvertTo GetConvertTo()
    {
        return UseReferences ? ConvertTo : RtWorkflow.ReferenceConvertTo.None;
    }

    public bool KeepRawFramesInPool(RtWorkflow workflow)
    {
        // The apply-changes case with disk-read averages takes priority over the other checks.
        // After it, raw saving in continuous mode keeps frames; otherwise frames are kept only
        // without references and with segmentation.
        if (IsApplyChanges && workflow.ReadSampleAverageFromDisk)
            return false;
        if (SaveRaw && FrameCountContinuously)
        {
            return true;
        }
        return !UseReferences && workflow.HasSegmentation;
    }
    // Check if RtModules And RtWorkflow requires to hold all Frames
    public bool KeepFramesInPool(RtWorkflow workflow, List<RtModuleHolder> holders)
    {
        if (IsApplyChanges && workflow.ReadSampleAverageFromDisk)
            return false;
        if (workflow.HasSegmentation)
            return true;
        foreach (var rtModuleHolder in holders)
        {
            // The first holder that needs all frames decides the result.
            if (rtModuleHolder.RequireAllFrames())
                return true;
        }
        return false;
    }
    public bool XRayData { get; set; }
    public MaxValueForVisualization MaxValueForVisualization { get; set; }
    public IRtModule PreProcessModule { get; set; }
    public bool DynCalEnable { get; set; }
    public int DynCalLines { get; set; }
    public float DynCalThreshold { get; set; }
    public int DynCalNbBlockSaved { get; set; }
    public bool UseHardwareAcceleration { get; set; }
    public string RuntimeVersion { get; set; }
    public bool SaveOnnxInputImages { get; set; }
    public void Dispose()
    {
        // Only drops the measurement list; the camera and motors are left untouched.
        Measurements = null;
    }

    public class LoadWorkflowCommandWithSource : LoadWorkflowCommand
    {
        /// <summary>
        /// The camera constructor copies this into Source.
        /// </summary>
        public string Source { get; set; } = "";
    }
}
