/*
 * Wraps one loaded prediction workflow for real-time use. Loading a workflow sets up the camera
 * geometry and references. Raw frames then run through an RtFramePredictor, and the resulting
 * frame stacks go to an object-identification step that decides when a measurement has ended. Each
 * ended measurement is packaged with the current references, camera and motors and queued on an
 * EvaluateWorker, whose callback passes the evaluation to the caller's handler and then returns
 * pooled samples and frame stacks. ReferenceHandler must be set before LoadWorkflow, because
 * loading clears its references and hands it to the predictor. StopAndWaitUntilFinished, also run
 * by Dispose, flushes any open measurement, drains the worker and disposes the predictor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NLog;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using static Jallavia.Breeze.Api.Entry.Samples.PredictionObject;
using Jallavia.Breeze.Api.Entry.Tree;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.License;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using static Jallavia.Breeze.Api.Util.Threads.ExceptionHandlingThread;
using Jallavia.Breeze.Api.Util.Type;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api
{
    public class BreezeApi : IDisposable
    {
        private BreezeLicense _license;
        /// <summary>
        /// Required; receives exceptions raised while evaluating ended measurements on the worker
        /// thread, including exceptions thrown by the object-found handler.
        /// </summary>
        private readonly Action<Exception> _errorEventHandler;
        /// <summary>
        /// Optional; when null, ObjectIdentification returns at once, so frames are predicted but
        /// no measurements are tracked or evaluated.
        /// </summary>
        private readonly Action<WorkflowEvaluation> _objectFoundEventHandler;
        public ReferenceHandler ReferenceHandler { get; set; }
        public RtFramePredictor Predictor;

        public List<DescriptorTreeNode> DescriptorNodes { get; private set; }

        public PredictionObjectEventSettings PredObjectEventSettings { get; private set; }

        public WorkflowInfo WorkflowInfo { get; private set; }
        /// <summary>
        /// Falls back to Both while no WorkflowInfo is set, so the reference setters do not throw
        /// before a workflow exists.
        /// </summary>
        public RtFramePredictor.ReferenceTypeEnum ReferenceType => WorkflowInfo?.ReferenceType ?? RtFramePredictor.ReferenceTypeEnum.Both;

        public float FieldOfView { get; private set; }
        private LineWidth _lineWidth;
        private BandCount _bandCount;
        private BandNames _bandNames;
        private Jallavia.Hardware.Device.Devices.Cameras.ICamera _camera;
        private Jallavia.Hardware.Device.Devices.Motors.InitializedMotors _motors;
        private RtWorkflow _workflow;

        private RtObjectIdentification _objectIdentification;
        private EvaluateWorker _analyseThread;
        private SamplePool _samplePool;

        /// <summary>
        /// Stores the handlers only and loads no workflow, so Predictor stays null and
        /// PredictFrameOnly throws until LoadWorkflow runs.
        /// </summary>
        public BreezeApi(BreezeLicense license, Action<Exception> errorEventHandler, Action<WorkflowEvaluation> objectFoundEventHandler = null)
        {
            _license = license;
            _objectFoundEventHandler = objectFoundEventHandler;
            _errorEventHandler = errorEventHandler ?? throw new ArgumentNullException(nameof(errorEventHandler));
        }
        /// <summary>
        /// Uses a default license and a WorkflowInfo with both reference types, so ReferenceType
        /// reports Both before anything is loaded.
        /// </summary>
        public BreezeApi(Action<Exception> errorEventHandler, Action<WorkflowEvaluation> objectFoundEventHandler = null) : this(new BreezeLicense(), errorEventHandler, objectFoundEventHandler)
        {
            WorkflowInfo = new WorkflowInfo(RtFramePredictor.ReferenceTypeEnum.Both);
        }

        public BreezeApi(BreezeLicense license, RtWorkflow workflow, WorkflowInfo workflowInfo, Action<Exception> errorEventHandler, ReferenceHandler referenceHandler, int index = 0, Action<WorkflowEvaluation> objectFoundEventHandler = null)
            : this(license, errorEventHandler, objectFoundEventHandler)
        {
            // Assigned before LoadWorkflow because loading clears its references and passes it to
            // the predictor.
            ReferenceHandler = referenceHandler;
            LoadWorkflow(workflow, workflowInfo, workflowInfo.FieldOfView.Value, workflowInfo.LineWidth.Value, workflowInfo.BandCount.Value, workflowInfo.BandNames, workflowInfo.RgbBands, workflowInfo.MaxSignal.Value, index);
        }

        public RtWorkflow LoadWorkflow(string filePath, WorkflowInfo workflowInfo, float fieldOfView, int imageWidth, int frequencyBandCount, float maxSignal)
        {
            // Band names are built from the band index and the RGB bands from the default for the
            // band count; the call then defers to the file overload.
            return LoadWorkflow(filePath, workflowInfo, fieldOfView, imageWidth, frequencyBandCount, BandNames.FromIndex(frequencyBandCount), RgbBands.FromDefault(new BandCount(frequencyBandCount)), maxSignal);
        }

        public RtWorkflow LoadWorkflow(string filePath, WorkflowInfo workflowInfo, float fieldOfView, int imageWidth, int frequencyBandCount, BandNames bandNames, RgbBands rgbBands, float maxSignal)
        {
            // Builds the workflow from the file, with imageWidth as its line width.
            return LoadWorkflow(new RtWorkflow(filePath, imageWidth), workflowInfo, fieldOfView, imageWidth, frequencyBandCount, bandNames, rgbBands, maxSignal);
        }

        /// <summary>
        /// The license is checked only when the workflow's Source is not "Breeze". Loading replaces
        /// the workflow, clears the references of the active reference type, rebuilds the predictor
        /// and object identification, and restarts the evaluate worker.
        /// </summary>
        public RtWorkflow LoadWorkflow(RtWorkflow workflow, WorkflowInfo workflowInfo, float fieldOfView, int lineWidth, int bandCount, BandNames bandNames, RgbBands rgbBands, float maxSignal, int index = 0)
        {
            if (workflowInfo.Source != "Breeze")
            {
                _license.AssertBreezeRuntimeLicense();
            }

            _workflow = workflow;
            _workflow.MaxWidth = lineWidth;
            // MasterCache is a process-wide singleton. It is pointed at the newly loaded workflow,
            // so a later load in any BreezeApi instance redirects it.
            MasterCache.Instance.SetMasterCacheInterface(_workflow);
            DescriptorNodes = _workflow.GetDescriptorNodes();
            PredObjectEventSettings = _workflow.PredObjectEventSettings;
            WorkflowInfo = workflowInfo;
            FieldOfView = fieldOfView;

            _lineWidth = new LineWidth(lineWidth);
            _bandCount = new BandCount(bandCount);
            _bandNames = bandNames;
            _camera = workflowInfo.Camera;
            _motors = workflowInfo.Motors;

            // The sample pool is per camera id; evaluated root samples are released back to it
            // after the object-found handler runs.
            _samplePool = SamplePool.Instance(workflowInfo.CameraId);

            // References from an earlier workflow are dropped for the active reference type, so
            // dark and white references must be set after loading.
            ReferenceHandler.References.Clear(WorkflowInfo.ReferenceType);

            // The predictor converts as the workflow's <referenceConvertTo> says, as the measurement
            // path of WorkflowInfo takes it; a dynamic-calibration camera keeps its reflectance.
            if (_camera is not IDynCalInterface)
            {
                workflowInfo.ConvertTo = _workflow.ConvertTo;
            }

            // Chunks come from the workflow's prediction setup unless the camera is a conventional
            // capture camera (see GetChunks).
            Predictor = new RtFramePredictor(BreezeProgressImpl.CreateEmpty(), _workflow, workflowInfo: WorkflowInfo, bandCount: _bandCount, lineWidth: _lineWidth, bandNames: _bandNames,
                rgbBands: rgbBands, maxSignal: new MaxSignal(maxSignal), integrationTimes: new IntegrationTimes(_camera), referenceHandler: ReferenceHandler, chunks: GetChunks(workflow.PredictionMode.Setup.Chunks, _camera),
                errorEventHandler: _errorEventHandler);
            // The measurement strategy chosen by index decides when identification reports a
            // finished measurement.
            _objectIdentification = new RtObjectIdentification(_workflow, workflowInfo, workflowInfo.CreateMeasurementStrategy(_workflow, index));

            // Created last so the worker's resolution uses the field of view and line width stored
            // above.
            CreateAnalyzeThread();
            return _workflow;
        }

        /// <summary>
        /// A conventional camera's chunk count is its number of image lines. With no camera, or any
        /// other capture type, the workflow's value is kept.
        /// </summary>
        private static int GetChunks(int chunks, Jallavia.Hardware.Device.Devices.Cameras.ICamera camera)
        {
            if (camera != null && camera.Type == Jallavia.Hardware.Device.Devices.Cameras.CameraCaptureType.Conventional)
            {
                return camera.ImageLines;
            }
            return chunks;
        }

        private void CreateAnalyzeThread()
        {
            // The previous worker is stopped and waited for before it is replaced, so its queued
            // evaluations are not cut off.
            _analyseThread?.StopAndWaitUntilFinished();
            _analyseThread = new EvaluateWorker(new Resolution(new FieldOfView(FieldOfView), _lineWidth), new ThreadExceptionCallback(exception => false), WorkflowInfo)
            {
                WorkerQueueCapacity = WorkflowInfo.EvaluateWorkerQueueCapacity
            };
        }

        public void SetDarkReference(string filePath)
        {
            // Reads the dark reference frames from a raw file.
            SetDarkReference(new DarkReference(new FrameListFromRaw(filePath)));
        }

        public void SetDarkReference(DarkReference darkReference)
        {
            // Throws when the workflow uses no references; otherwise the reference is stored at
            // index 0 of the ReferenceHandler. SetWhiteReference applies the same rule.
            if (ReferenceType.Equals(RtFramePredictor.ReferenceTypeEnum.None))
            {
                throw new Exception("Camera is used without references");
            }
            ReferenceHandler.SetDarkReference(darkReference, 0);
        }

        public void SetWhiteReference(string filePath)
        {
            SetWhiteReference(new WhiteReference(filePath));
        }

        public void SetWhiteReference(WhiteReference whiteReference)
        {
            if (ReferenceType.Equals(RtFramePredictor.ReferenceTypeEnum.None))
            {
                throw new Exception("Camera is used without references");
            }
            ReferenceHandler.SetWhiteReference(whiteReference, 0);
        }

        public RtFrameStack PredictFrame(RawFrame frame, bool forceEndMeasurement = false)
        {
            // Prediction runs synchronously on the caller's thread. Identification may queue an
            // evaluation, so the object-found handler runs later on the worker thread.
            var predictFrame = PredictFrameOnly(frame);
            ObjectIdentification(predictFrame, forceEndMeasurement);
            return predictFrame;
        }

        public RtFrameStack PredictFrameOnly(RawFrame frame)
        {
            // Wraps the frame in a one-item list and returns the single resulting stack.
            return PredictFrameOnly([frame])[0];
        }
        public RtFrameStackList PredictFrameOnly(List<RawFrame> frames)
        {
            // Throws until a workflow has been loaded. Frames are predicted against whatever
            // references ReferenceHandler holds at this call.
            if (Predictor == null)
            {
                throw new Exception("Workflow is not loaded");
            }
            return Predictor.Apply(frames, ReferenceHandler.References);
        }

        public void ObjectIdentification(RtFrameStack frameStack, bool forceEndMeasurement = false)
        {
            if (_objectFoundEventHandler == null)
            {
                return;
            }
            // The result reports whether a measurement ended, with its frame stacks, base area and
            // frame number.
            var measurementEndInfo = _objectIdentification.ApplyFrameAndReturnMeasurementEnd(frameStack, forceEndMeasurement);
            HandleMeasurementInfo(measurementEndInfo);
        }

        private void HandleMeasurementInfo(RtObjectIdentification.IMeasurementEndInformation measurementEndInfo)
        {
            if (!measurementEndInfo.MeasurementEnded)
            {
                return;
            }
            var reference = ReferenceHandler.References;
            var frameStacks = new RtFramesAndRefs(frameStackList: measurementEndInfo.FrameStackList, reference, null, _camera, _motors, ReferenceHandler);
            // When the predictor has an averaging module, its average becomes the root spectrum of
            // this measurement. The module is then cleared so the next measurement averages only
            // its own frames.
            var averageModule = Predictor.AverageRtModule;
            if (averageModule != null)
            {
                frameStacks.RootSpectrum = averageModule.CalculateAverage();
                averageModule.Clear();
            }

            // The callback runs on the worker thread. Releasing the sample and the frame stacks
            // sits in finally, so pooled objects come back even when the handler throws. The outer
            // catch then routes that exception, or one from releasing, to the error handler.
            _analyseThread.QueueJob(new EvaluateJob(frameStacks, measurementEndInfo.BaseArea, measurementEndInfo.FrameNumber, evaluation =>
            {
                try
                {
                    var frameStackList = measurementEndInfo.FrameStackList;
                    try
                    {
                        _objectFoundEventHandler(evaluation);
                    }
                    finally
                    {
                        _samplePool.Release(evaluation.RootSample);
                        frameStackList.ReleaseFrameStacks(1);
                    }
                }
                catch (Exception exc)
                {
                    _errorEventHandler(exc);
                }
            }));
        }

        /// <summary>
        /// Stops and waits until object is found or a certain amount of time is passed with no object detection 
        /// </summary>
        public void StopAndWaitUntilFinished(bool identifyLastObject = false, CancellationToken? token = null)
        {
            // && binds tighter than ||. The open measurement is flushed when the caller asks for
            // the last object and has a handler, when the workflow forces a measurement end, or
            // when the strategy is by-length.
            if (_workflow != null)
            {
                // The open measurement ends with the frames it has. By-length strategies, or workflows that
                // force it, may hold a pending measurement that must be flushed before the worker stops.
                if (identifyLastObject && _objectFoundEventHandler != null || WorkflowInfo.ForceMeasurementEnd || _objectIdentification is { MeasurementStrategy: ByLengthMeasurementStrategy })
                {
                    HandleMeasurementInfo(_objectIdentification.ForceMeasurementEnd());
                }
            }

            if (_analyseThread != null)
            {
                // With a token, the worker is waited on first, and WaitOrThrow can end the call
                // before the worker is stopped.
                if (token != null)
                {
                    _analyseThread.WaitOrThrow(token.Value);
                }
                _analyseThread.StopAndWaitUntilFinished();
                _analyseThread.Dispose();
                _analyseThread = null;
            }

            Predictor?.Dispose();
            // Clearing the workflow makes a repeated call skip the flush, for example Dispose
            // after an explicit stop; by then the worker is already null as well.
            _workflow = null;
        }

        public void Dispose()
        {
            // Runs with the defaults: no last-object identification and no cancellation token.
            StopAndWaitUntilFinished();
        }
    }
}
