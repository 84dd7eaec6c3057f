/*
 * Builds and runs the real-time prediction pipeline for lines of camera frames. The constructor
 * chains module holders from the raw holder through an optional radiance or reflectance holder,
 * with absorbance after reflectance when enabled. It then adds the workflow's analysis holders,
 * records every holder in a flat list, and derives the thread and block counts that split each
 * line. Apply wraps each incoming frame in a frame stack, pushes the latest references to the
 * holders that take them, and attaches stored prediction frames when earlier results are reused.
 * It then hands the batch to the workers, while ApplyBlock processes one block of one stack.
 * SetMeasurementForReuse must run before Apply for reuse to take effect, and
 * SetMeasurementReuseComplete ends it.
 */
using NLog;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.MultiCamera;

namespace Jallavia.Breeze.Api.RealTime;

public class RtFramePredictor : IDisposable
{
    /// <summary>
    /// Negative means the thread count comes from the processor count. Any other value is used
    /// directly, still capped by the line width.
    /// </summary>
    public static int DefaultThreadCount = -1;
    /// <summary>
    /// Block multiplier passed to CalculateBlock when no analysis method is flagged IsML; otherwise
    /// 1 is used.
    /// </summary>
    public static int DefaultBlockFactor = 8;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private IBreezeProgress _pManager;

    private readonly List<RtModuleHolder> _holderList = [];
    /// <summary>
    /// Holders from the flat list that accept new references, collected at the end of the
    /// constructor so every holder added there is included.
    /// </summary>
    private readonly List<RtModuleHolder.IReferencesHolder> _referencesHolders = [];
    public Jallavia.Breeze.Api.RealTime.Holder.RtRadianceModuleHolder RadianceHolder { get; }
    public Jallavia.Breeze.Api.RealTime.Holder.RtReflectanceModuleHolder ReflectanceHolder { get; }
    public Jallavia.Breeze.Api.RealTime.Holder.RtAbsorbanceModuleHolder AbsorbanceHolder { get; }

    public Jallavia.Breeze.Api.Entry.Workflows.RtWorkflow Workflow { get; }
    public Jallavia.Breeze.Api.Entry.Workflows.WorkflowInfo WorkflowInfo { get; }
    public BandCount BandCount { get; }
    public AverageRtModule AverageRtModule;
    public enum ReferenceTypeEnum { None, Both, OnlyDark, OnlyWhite }

    /// <summary>
    /// Set only while SetMeasurementForReuse has found a reusable analysis, until
    /// SetMeasurementReuseComplete disposes it.
    /// </summary>
    private FrameIterator predictionFrameIterator;
    private readonly PredictWork _predictWork;
    private bool _disposed;

    /// <summary>
    /// Matches the four names case-insensitively. Null or any other text returns defaultValue:
    /// "OnlyDark" gives OnlyDark, while "dark" gives Both with the default.
    /// </summary>
    public static ReferenceTypeEnum ParseReferenceType(string value, ReferenceTypeEnum defaultValue = ReferenceTypeEnum.Both)
    {
        if (value != null)
        {
            if (value.EqualsIgnoreCase("none")) return ReferenceTypeEnum.None;
            if (value.EqualsIgnoreCase("both")) return ReferenceTypeEnum.Both;
            if (value.EqualsIgnoreCase("onlydark")) return ReferenceTypeEnum.OnlyDark;
            if (value.EqualsIgnoreCase("onlywhite")) return ReferenceTypeEnum.OnlyWhite;
        }
        return defaultValue;
    }

    public RtFramePredictor(IBreezeProgress pManager, Jallavia.Breeze.Api.Entry.Workflows.RtWorkflow workflow, Jallavia.Breeze.Api.Entry.Workflows.WorkflowInfo workflowInfo, BandCount bandCount, LineWidth lineWidth, BandNames bandNames, RgbBands rgbBands, MaxSignal maxSignal, Jallavia.Breeze.Api.Util.Type.IntegrationTime.IntegrationTimes integrationTimes = null, Util.References.ReferenceHandler referenceHandler = null, int chunks = 1, Action<Exception> errorEventHandler = null)
    {
        Workflow = workflow;
        WorkflowInfo = workflowInfo;
        BandCount = bandCount;
        LineWidth = lineWidth;
        BandNames = bandNames;
        ReferenceHandler = referenceHandler;
        pManager.InfoText = "Initiating model Workflow";

        // Workflows with an IsML method get fewer threads and a block factor of 1. With 16
        // processors that is 16 / min(4, 16) = 4 threads instead of 16.
        var threadModifier = 1;
        var blockFactor = DefaultBlockFactor;
        if (workflow.AnalyseList.Any(a => a.Method.IsML))
        {
            threadModifier = Math.Min(4, Environment.ProcessorCount);
            blockFactor = 1;
        }

        Chunks = chunks;
        // The thread count never exceeds the line width. With 16 processors, no ML and width 640,
        // Threads is 16.
        Threads = Math.Min(DefaultThreadCount < 0 ? Environment.ProcessorCount / threadModifier : DefaultThreadCount, LineWidth.Value);
        workflowInfo.NumberOfThreads = Threads;
        Blocks = CalculateBlock(Threads, LineWidth.Value, blockFactor);
        Logger.Info($"Threads: {Threads}, blocks {Blocks}, chunks {chunks}");

        var helper = new RtWorkflowHelper(pManager, this);
        var saturatedModule = CreateSaturatedRtModule(workflow, bandCount, maxSignal);
        // The raw holder is the root of the chain. parentHolder tracks the holder that analysis
        // holders will hang from.
        RtModuleHolder parentHolder = RawHolder = new RtRawModuleHolder(bandCount, lineWidth, bandNames, maxSignal, Chunks, Blocks, workflowInfo, workflow, saturatedModule);
        _holderList.Add(RawHolder);
        RawHolder.SetPreProcessModule(workflowInfo.PreProcessModule);
        HasModels = helper.HasModels;

        if (workflowInfo.UseReferences)
        {
            var keepFramesInPool = workflowInfo.KeepFramesInPool(workflow, helper.Holders);
            if (workflowInfo.ConvertTo == Entry.Workflows.RtWorkflow.ReferenceConvertTo.Radiance)
            {
                Add(RawHolder, RadianceHolder = new RtRadianceModuleHolder(bandCount, lineWidth, bandNames, maxSignal, workflowInfo, referenceHandler, Chunks, Blocks, keepFramesInPool, workflow, integrationTimes, saturatedModule));
            }
            else
            {
                var calculateAbsorbance = CalcAbsorbance(workflowInfo);
                
                // When absorbance is calculated, the reflectance holder gets false for keeping
                // frames in the pool and the absorbance holder after it gets the flag instead.
                Add(RawHolder, ReflectanceHolder = new RtReflectanceModuleHolder(bandCount, lineWidth, bandNames, maxSignal, workflowInfo, referenceHandler, Chunks, Blocks, !calculateAbsorbance && keepFramesInPool, workflow, integrationTimes, saturatedModule, calculateAbsorbance));

                if (calculateAbsorbance)
                {
                    Add(ReflectanceHolder, AbsorbanceHolder = new RtAbsorbanceModuleHolder(bandCount, lineWidth, bandNames, Chunks, Blocks, keepFramesInPool));
                    parentHolder = AbsorbanceHolder;
                }
                else
                {
                    parentHolder = ReflectanceHolder;
                }
            }
        }

        // Analysis holders attach to the raw, reflectance or absorbance holder depending on the
        // branch taken. In the radiance branch, parentHolder stays the raw holder.
        foreach (var h in helper.Holders) Add(parentHolder, h);
        
        Optimizer = new RtOptimizer(this, bandCount, workflowInfo);
        workflowInfo.OptimizerRgbBands = rgbBands.FromActual(Optimizer.ActualBandArray);
        _predictWork = new PredictWork(this);

        // Windows and macOS use RtWorkers. Other platforms use the barrier-based workers, which
        // also receive the error handler.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            Workers = new RtWorkers(Threads);
        }
        else
        {
            Workers = new RtWorkersWithBarrier(Threads, errorEventHandler);
        }

        foreach (var h in _holderList)
        {
            if (h is RtModuleHolder.IReferencesHolder rtModuleReferenceHolder)
            {
                _referencesHolders.Add(rtModuleReferenceHolder);
            }
        }
    }

    private static bool CalcAbsorbance(Entry.Workflows.WorkflowInfo workflowInfo)
    {
        // Absorbance needs an analyse tree, Absorbance as the conversion target, and a reference
        // type that includes white (Both or OnlyWhite).
        return workflowInfo.UseAnalyseTree && workflowInfo.ConvertTo == Entry.Workflows.RtWorkflow.ReferenceConvertTo.Absorbance && UsingWhite(workflowInfo.ReferenceType);
    }
    
    private static SaturationRtModule CreateSaturatedRtModule(Entry.Workflows.RtWorkflow workflow, BandCount bandCount, MaxSignal maxSignal) {
        var band = workflow.MaxSaturatedBand;
        // Valid bands run from 1 to the band count. Zero, a negative band or one past the count
        // gives null.
        if (band > 0 && band <= bandCount.Value) {
            return new SaturationRtModule(maxSignal, band);
        }

        return null;
    }

    /// <summary>
    /// Returns a block count of at least threads. If the width divides by target (threads * factor
    /// / 2, at least threads), that target is used: 16 threads, width 640 and factor 8 give 64.
    /// Otherwise the width is halved while it is even and above target, then capped at threads *
    /// factor. With 12 threads and width 1000, target is 48, the width goes 500, 250, 125, and the
    /// result is min(96, 125) = 96.
    /// </summary>
    public static int CalculateBlock(int threads, int lineWidth, int factor = 8)
    {
        if (threads <= 1) return 1;

        var value = lineWidth;
        var target = Math.Max(threads * factor / 2, threads);
        if (value % target == 0) return Math.Max(threads, Math.Min(target, lineWidth));

        var max = threads * factor;
        while (value > target && value % 2 == 0) value /= 2;
        return Math.Max(threads, Math.Min(max, value));
    }

    /// <summary>
    /// Prefers absorbance, then reflectance, then raw, which is the last reference stage the
    /// constructor built.
    /// </summary>
    public RtModuleHolder AverageHolder()
    {
        if (AbsorbanceHolder != null) return AbsorbanceHolder;
        if (ReflectanceHolder != null) return ReflectanceHolder;
        return RawHolder;
    }

    /// <summary>
    /// Prefers reflectance, then radiance, then raw; the absorbance holder is not considered here.
    /// </summary>
    public RtModuleHolder ReferenceHolder()
    {
        if (ReflectanceHolder != null) return ReflectanceHolder;
        if (RadianceHolder != null) return RadianceHolder;
        return RawHolder;
    }

    /// <summary>
    /// Takes the first variable of the last model holder, in list order, that has any variables. It
    /// falls back to the reference holder's first variable when there are no models or none has
    /// variables.
    /// </summary>
    public RtBasicVariable DefaultVariable()
    {
        if (HasModels)
        {
            RtBasicVariable latestVariable = null;

            foreach (var h in _holderList)
            {
                var vars = h.RealtimeVariables;
                if (vars.Count > 0)
                {
                    if (h is RtModelModuleHolder)
                    {
                        latestVariable = vars[0];
                    }
                }
            }
            if (latestVariable != null) return latestVariable;
        }

        return ReferenceHolder().RealtimeVariables[0];
    }
    
    public RtRawModuleHolder RawHolder { get; }
    
    public int Chunks { get; }
    public int Threads { get; }
    public int Blocks { get; }

    public LineWidth LineWidth { get; }
    public BandNames BandNames { get; }

    public Util.References.ReferenceHandler ReferenceHandler { get; }

    /// <summary>
    /// Links the holder under its parent and records it in the flat list used for lookup, default
    /// variables and clean-up.
    /// </summary>
    public void Add(RtModuleHolder parent, RtModuleHolder holder)
    {
        parent.AddHolder(holder);
        _holderList.Add(holder);
    }

    public RtFrameStackList Apply(List<RawFrame> frames, Util.References.RtReference references, IBreezeProgress pManager = null)
    {
        // Stored for ApplyBlock's progress steps; a null manager turns progress off for this call.
        _pManager = pManager;
        SetLatestReferences(references);
        _predictWork.Clear();
        // Maps each frame position to its stack index, or -1 for a null frame. Frames [A, null, B]
        // give [0, -1, 1], so a prediction frame at position 1 is skipped and one at position 2
        // goes to stack 1.
        var stackIndex = Enumerable.Repeat(-1, frames.Count).ToArray();

        for (var i = 0; i < frames.Count; i++)
        {
            var frame = frames[i];
            if (frame != null)
            {
                var stack = new RtFrameStack(null)
                {
                    CameraFrame = frame,
                    PixelLine = frame.PixelLine,
                    References = references
                };
                // Prepares the stack for the holder chain, given the frame's position and the
                // block count.
                RawHolder.PopulateFrameStackAccordingToHolderStructure(stack, i, Blocks);
                stackIndex[i] = _predictWork.FrameStacks.Count;
                _predictWork.Add(stack);
            }
        }

        if (predictionFrameIterator != null)
        {
            var predictionFrames = predictionFrameIterator.NextChunks();
            for (int i = 0; i < predictionFrames.Count; i++)
            {
                // Prediction frames are matched to the stack built from the frame at the same
                // position; positions without a stack are skipped.
                var s = i < stackIndex.Length ? stackIndex[i] : -1;
                if (s >= 0) _predictWork.FrameStacks[s].PredictionFrame = (FloatFrame)(object)predictionFrames[i];
            }
        }

        // Runs all stacks in Blocks pieces on the workers; the returned list is the work object's
        // own stack list.
        Workers.Apply(_predictWork, Blocks);
        return _predictWork.FrameStacks;
    }

    public void ApplyBlock(RtFrameStack frameStack, BlockInfo blockInfo)
    {
        // Progress advances once for each block flagged ShouldProgress, and only when Apply
        // received a progress manager.
        if (_pManager != null && blockInfo.ShouldProgress) _pManager.IncStep(1);

        // When priming with raw data returns false, the block is skipped, the renderer included.
        if (RawHolder.PrimeWithRawData(frameStack, blockInfo.Block))
        {
            RawHolder.Apply(frameStack, null, blockInfo);
            Renderer?.Apply(frameStack, blockInfo);
        }
    }

    private void SetLatestReferences(Util.References.RtReference references)
    {
        // References apply to all cameras only outside multi-camera mode.
        var allreferences = references.MultiCameraMode == MultiCamera.MultiCamera.MultiCameraMode.None;
        for (var i = 0; i < _referencesHolders.Count; i++)
        {
            _referencesHolders[i].SetLatestReferences(references, Blocks, allreferences);
        }
    }

    public List<RtModuleHolder> HolderList => _holderList;

    public RtModuleHolder GetHolderByAnalyseId(string analysisId)
    {
        // Holders without an analysis never match; returns null when no uid matches.
        return _holderList.FirstOrDefault(h => h.Analyse?.Uid == analysisId);
    }

    public RtOptimizer Optimizer { get; }
    public global::RealTime.Worker.IWorkers Workers { get; }

    public bool HasModels { get; internal set; }

    public IRenderer Renderer { get; set; }

    public interface IRenderer
    {
        void Apply(RtFrameStack frameStack, BlockInfo blockInfo);
    }

    public Entry.Tree.FunctionTree.AnalyseTree AnalyseTree { get; set; }

    public void Dispose()
    {
        // Calls after the first do nothing.
        if (_disposed) return;
        // The workers are disposed before the analyse tree functions and the holders are cleaned
        // up.
        Workers.Dispose();
        AnalyseTree.Root.ForEvery(node => node.Function.CleanUp());
        foreach (var holder in _holderList.ToArray())
        {
            holder.CleanUp();
        }
        _holderList.Clear();
        _disposed = true;
    }

    public void SetMeasurement(Jallavia.Breeze.Api.Entry.Measurements.Measurement measurement)
    {
        RawHolder.SetMeasurement(measurement);
    }

    public void SetMeasurementForReuse(Entry.Measurements.Measurement measurement)
    {
        // Reuse concerns only model holders, so nothing changes without models.
        if (!HasModels) return;
        
        var resultLog = measurement.PredictionRawFile;
        // Reuse needs the raw file to match the stored results; if it does not, reuse from earlier
        // calls is cleared.
        if (resultLog.CanResuse(measurement.RawFile))
        {
            // Maps an analysis uid to the version stored with the earlier results.
            var analyseVersions = resultLog.GetAnalyseVersions();
       
            foreach (var h in _holderList)
            {
                if (h is RtModelModuleHolder modelHolder)
                {
                    var analyse = h.Analyse;
                    // Reuse requires the method to support it and the stored version for this uid
                    // to equal the current one. Otherwise the holder's reuse blocks and the
                    // analysis's reuse flag are cleared.
                    if (analyse != null && analyse.Method.SupportReuse() && analyseVersions.TryGetValue(analyse.Uid, out var version) && version == analyse.Version)
                    {
                        // Resulting .brz file is exactly the same as the workflow used -> Resuse the results
                        Logger.Trace("Resusing: " + analyse.Name);
                        analyse.Reuse = true;

                        if (predictionFrameIterator == null)
                        {
                            // A single iterator, reading Chunks at a time, serves every reused
                            // analysis.
                            predictionFrameIterator = resultLog.CreateFrameIterator(Chunks);
                        }

                        // For each analysis that supports reuse, check which blocks that can be reused
                        modelHolder.ReuseBlock = resultLog.GetReuseBlocks(analyse, Blocks);
                    }
                    else
                    {
                        modelHolder.ReuseBlock = null;
                        if (analyse != null) analyse.Reuse = false;
                    }
                }
            }
        }
        else
        {
            foreach (var h in _holderList)
            {
                if (h is RtModelModuleHolder modelHolder)
                {
                    modelHolder.ReuseBlock = null;
                    if (h.Analyse != null) h.Analyse.Reuse = false;
                }
            }
        }
    }

    public void SetMeasurementReuseComplete()
    {
        // With the iterator gone, Apply attaches no prediction frames until a later
        // SetMeasurementForReuse creates a new one.
        if (predictionFrameIterator != null)
        {
            predictionFrameIterator.Dispose();
            predictionFrameIterator = null; 
        }
    }
    
    /// <summary>
    /// HasBothReferences is true only for Both, and HasAnyReferences for every type but None.
    /// UsingWhite covers Both and OnlyWhite, and UsingDark covers Both and OnlyDark.
    /// </summary>
    public static bool HasBothReferences(ReferenceTypeEnum type)
    {
        return type.Equals(ReferenceTypeEnum.Both);
    } 
    
    public static bool HasAnyReferences(ReferenceTypeEnum type)
    {
        return !type.Equals(ReferenceTypeEnum.None);
    }

    public static bool UsingWhite(ReferenceTypeEnum type)
    {
        return type == ReferenceTypeEnum.Both || type == ReferenceTypeEnum.OnlyWhite;
    } 
    
    public static bool UsingDark(ReferenceTypeEnum type)
    {
        return type == ReferenceTypeEnum.Both || type == ReferenceTypeEnum.OnlyDark;
    }
}
