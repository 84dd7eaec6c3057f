/*
 * Manages per-camera dark and white spectral references. It captures frames from a camera, builds
 * reference objects, checks their quality, writes them through the workspace and keeps the current
 * ones in the per-camera arrays of References. Capture paths check RuntimeState first, switch
 * State while CaptureFrames runs and restore it afterwards. When white reference intensity is
 * enabled, new dark captures and internal white captures derive a fresh white reference from a
 * dark reference and an intensity reference via SetWhiteFromDarkAndIntensity. Start launches a
 * background loop that compares expiry times with the clock once per second and raises the
 * outdated handler; CleanUp stops it.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.License;
using Jallavia.Breeze.Api.Util.Measure;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util.References
{
    public class ReferenceHandler
    {
        /// <summary>
        /// The action is passed down to capture and write calls. Memory suppresses disk writes in
        /// WriteReference, and InitialExternal and InitialInternal additionally store averaged
        /// white values in ReferenceSettings.
        /// </summary>
        public enum ReferenceAction
        {
            Take,
            TakeIgnoreFrames,
            Load,
            LoadIntensity,
            Memory,
            Reference,
            Clear,
            ClearAll,
            Internal,
            InitialExternal,
            InitialInternal,
            QualityCheck
        }

        private RuntimeState _state;

        /// <summary>
        /// CaptureFrames and TakeDarkReference set and restore this value, and the wait helpers
        /// poll it. The setter logs and assigns only on a real change, so restoring an unchanged
        /// state is silent.
        /// </summary>
        public RuntimeState State
        {
            get => _state;

            set
            {
                if (_state != value)
                {
                    Logger.Trace($"State changing from {_state} to {value}");
                    _state = value;
                }
            }
        }

        public enum RuntimeState
        {
            Idle,
            Predicting,
            CapturingMultipleFrames,
            CapturingRawPixelLines,
            Initializing,
            Stopping
        }

        /// <summary>
        /// Set by CleanUp and checked by the background loop once per pass. Stopping can therefore
        /// take up to one sleep interval plus any handler call in progress.
        /// </summary>
        private bool _exit;

        private readonly Action<Exception>? _errorEventHandler;

        private readonly Func<SpectralReference.ReferenceType, bool>? _referenceOutdatedEventHandler;

        private readonly CameraReader _cameraReader;

        private readonly IWorkspace _workspace;

        /// <summary>
        /// This constructor leaves the license, camera reader, reference cache, handlers and
        /// ReferenceSettings unset. Capture, Start and any member that touches those fields need
        /// the full constructor.
        /// </summary>
        public ReferenceHandler(MeasurementSettings measurementSettings = null, IWorkspace workspace = null)
        {
            MeasurementSettings = measurementSettings;
            _workspace = workspace;
        }

        public ReferenceHandler(BreezeLicense license, MeasurementSettings measurementSettings, Action<Exception> errorEventHandler, Func<SpectralReference.ReferenceType, bool> referenceOutdatedEventHandler, CameraReader cameraReader, IWorkspace workspace)
        {
            _license = license;
            MeasurementSettings = measurementSettings;
            // ReferenceSettings persists to reference.xml under the workspace's references path.
            // It holds the internal factor and the initial white averages saved by the Initial*
            // actions.
            ReferenceSettings = new ReferenceSettings(Path.Combine(workspace.ReferencesPath, "reference.xml"));
            _errorEventHandler = errorEventHandler;
            _referenceOutdatedEventHandler = referenceOutdatedEventHandler;
            _cameraReader = cameraReader;
            _workspace = workspace;
            // The cache receives this handler together with the settings and workspace. All file
            // lookups and file clearing below go through it.
            _referenceCache = new ReferenceCache(this, measurementSettings, workspace);
        }

        private readonly BreezeLicense _license;
        private readonly ReferenceCache _referenceCache;
        public RtReference References { get; } = new RtReference();
        /// <summary>
        /// The event starts signaled, so CleanUp returns immediately if Start was never called. The
        /// loop resets it on start and sets it again when it exits.
        /// </summary>
        private readonly ManualResetEvent _referencesOutdatedCheckExited = new ManualResetEvent(true);

        public void Start()
        {
            SendReferenceOutdatedEventsWhenNeededAsync();
        }

        /// <summary>
        /// The camera must not be null despite the nullable parameter, because it is dereferenced
        /// at once. In-memory references are cleared first. Cameras with references reload the
        /// latest files, optionally after the cache removes expired ones; other cameras get
        /// synthetic references.
        /// </summary>
        public void SetAllReferencesFromLatestFiles(ICamera? camera, bool clearExistingReferences = false, IBreezeProgress? progress = null)
        {
            References.Clear(camera!.CameraId);
            if (camera.HasReference)
            {
                if (clearExistingReferences)
                    _referenceCache.CleanupExpiredReferences(camera, progress);

                _referenceCache.SetAllReferencesFromLatestFiles(camera);
            }
            else
            {
                SetSyntheticReference(camera);
            }
        }

        /// <summary>
        /// Each of the three dark types gets a zero dark frame and the white gets a max-signal
        /// frame. Each one is both made current and written to disk, so the files match the
        /// in-memory state.
        /// </summary>
        private void SetSyntheticReference(ICamera? camera)
        {
            Logger.Debug($"Setting synthetic references (CameraId={camera!.CameraId})");
            foreach (var type in new[] { SpectralReference.ReferenceType.Dark, SpectralReference.ReferenceType.DarkAfter, SpectralReference.ReferenceType.DarkWr })
            {
                var darkReference = SpectralReference.GetZeroDarkFrame(type, camera);
                SetDarkReference(darkReference, type, camera.CameraId);
                WriteReference(camera, darkReference);
            }

            var whiteReference = SpectralReference.GetMaxSignalWhiteReference(camera);
            SetWhiteReference(whiteReference, camera.CameraId);
            WriteReference(camera, whiteReference);
        }

        /// <summary>
        /// The method waits up to fifteen seconds for Idle or Predicting, then re-reads State,
        /// because the state can change between the wait and the check.
        /// </summary>
        public SpectralReference.DarkReference? TakeDarkReference(IBreezeProgress? progress, ICamera camera, ReferenceAction action, SpectralReference.ReferenceType type)
        {
            MeasurementSettings.Reload();
            WaitIdleOrPredictingOrThrow();

            progress ??= BreezeProgressImpl.CreateEmpty();

            var currentState = State;
            if (currentState != RuntimeState.Idle && currentState != RuntimeState.Predicting)
                throw new CodedException($"Cannot take dark reference because state ({currentState}) neither Idle nor Predicting (CameraId={camera.CameraId})");

            Logger.Info($"Take Dark Reference (CameraId={camera.CameraId})");
            var darkReferenceFrames = MeasurementSettings.RealDarkReferenceFrames(camera);
            // CaptureFrames already restores the state in its finally block. The assignment below
            // just re-applies the value read before capture.
            var darkFrames = CaptureFrames(progress, camera, _cameraReader, darkReferenceFrames, action);
            State = currentState;

            progress.InfoText = "Asserting reference quality";
            progress.SetIndeterminate(true);

            // The header's background is averaged from these same dark frames, and numberOfFrames
            // is the dark frame count.
            UpdateZalneTiaHeader(camera, darkFrames, darkFrames.Count, darkFrames.ZalneTiaHeader!);
            var darkReference = SpectralReference.LoadDark(type, darkFrames, new MaxSignal(camera.MaxSignal), MeasurementSettings);

            progress.InfoText = "Writing reference to disk";
            // The reference is written before its quality is judged, so a poor dark still reaches
            // disk. Only a Good one becomes current; otherwise a CodedException carries the
            // quality message.
            WriteReference(camera, darkReference, action);
            if (darkReference.Quality.State == SpectralReferenceQuality.ReferenceState.Good)
                SetDarkReference(darkReference, type, camera.CameraId);
            else
                throw new CodedException(CodedMessage.InvalidDarkReference, darkReference.Quality.Message);

            // Only the plain Dark type triggers the white rebuild, and only if an intensity file
            // exists; otherwise the current white stays as it is.
            if (MeasurementSettings.UseWhiteRefIntensity && type.Equals(SpectralReference.ReferenceType.Dark))
            {
                // os_sensor_capture_reference("DARK"): The measurement module automatically updates the white reference when a new dark reference is captured.
                var whiteIntensityReference = GetWhiteIntensity(camera); 
                if(whiteIntensityReference != null)
                    SetWhiteFromDarkAndIntensity(camera, darkReference, whiteIntensityReference, camera.CameraId);
            }

            return darkReference;
        }

        /// <summary>
        /// Unlike the dark path, this requires Idle immediately and does not wait. The camera hooks
        /// bracket the capture and the finally block runs even when capture or reference building
        /// throws.
        /// </summary>
        public SpectralReference.WhiteReference? TakeWhiteReference(IBreezeProgress? progress, ICamera camera, ReferenceAction action)
        {
            MeasurementSettings.Reload();

            progress ??= BreezeProgressImpl.CreateEmpty();

            var currentState = State;
            if (currentState != RuntimeState.Idle)
                throw new CodedException($"Cannot take white reference because state ({currentState}) is not Idle");

            try
            {
                camera.OnTakeWhiteReference();

                Logger.Info("Take White Reference");
                var whiteReferenceFrames = MeasurementSettings.RealWhiteReferenceFrames(camera);
                var whiteFrames = CaptureFrames(progress, camera, _cameraReader, whiteReferenceFrames, action);
                return TakeWhiteReference(progress, camera, action, whiteFrames);
            }
            finally
            {
                camera.OnWhiteReferenceTaken();
            }
        }

        /// <summary>
        /// The dark here is optional. When no dark file exists, GetDark returns null and the header
        /// keeps no updated background, but frame count, stop time and temperature are still set
        /// from camera.BinaryHeader.
        /// </summary>
        public SpectralReference.WhiteReference? TakeWhiteReference(IBreezeProgress? progress, ICamera camera, ReferenceAction action, IRawFile whiteReferenceRawFile)
        {
            var darkReference = GetDark(camera, false);
            whiteReferenceRawFile.ZalneTiaHeader = UpdateZalneTiaHeader(camera, darkReference, whiteReferenceRawFile.Count, camera.BinaryHeader!);

            var whiteReference = new SpectralReference.WhiteReference(whiteReferenceRawFile, new MaxSignal(camera.MaxSignal), MeasurementSettings, camera.ReflectanceTarget);
            // As with darks, the file is written before the quality check. A non-Good white throws
            // and never replaces the current one.
            WriteReference(camera, whiteReference, action);
            if (whiteReference.Quality.State != SpectralReferenceQuality.ReferenceState.Good)
                throw new CodedException(CodedMessage.InvalidWhiteReference, whiteReference.Quality.Message);
            SetWhiteReference(whiteReference, camera.CameraId);

            // With intensity enabled, a dark file becomes mandatory: GetDark throws
            // MissingDarkReferenceFile here. The intensity reference inherits target, description
            // and header from the new white. A poor intensity only logs a warning.
            if (MeasurementSettings.UseWhiteRefIntensity)
            {
                darkReference = GetDark(camera, true);
                var frames = RawHelper.CreateWhiteIntensityFromWhiteAndDark(whiteReference, darkReference!, _workspace);
                frames.ZalneTiaHeader = whiteReference.ZalneTiaHeader;
                progress.InfoText = "Asserting reference quality";
                progress.SetIndeterminate(true);
                var whiteIntensityReference = new SpectralReference.WhiteIntensityReference(
                    frames,
                    new MaxSignal(camera!.MaxSignal), MeasurementSettings)
                {
                    ReferenceTarget = whiteReference.ReferenceTarget, Description = whiteReference.Description,
                    Dark = darkReference
                };

                progress.InfoText = "Writing reference to disk";
                WriteReference(camera, whiteIntensityReference, action);
                if (whiteIntensityReference.Quality.State != SpectralReferenceQuality.ReferenceState.Good)
                    Logger.Warn(whiteIntensityReference.Quality.Message);

                // The stored value is the mean of the sequence returned by Average(). It is saved
                // to reference.xml immediately.
                if (action == ReferenceAction.InitialExternal)
                {
                    ReferenceSettings.InitialExternalWhiteReference = whiteIntensityReference.Average().Average();
                    ReferenceSettings.Save();
                }
            }

            return whiteReference;
        }

        /// <summary>
        /// Both Idle state and the intensity setting are required up front. The captured frames
        /// combined with the latest dark form the internal intensity reference, whose header comes
        /// from the camera's binary header.
        /// </summary>
        public SpectralReference.WhiteInternalReference? TakeWhiteReferenceInternally(IBreezeProgress? progress, ICamera camera, ReferenceAction action)
        {
            MeasurementSettings.Reload();

            var currentState = State;
            if (currentState != RuntimeState.Idle)
                throw new CodedException($"Cannot take white reference because state ({currentState}) is not Idle");
            if (!MeasurementSettings.UseWhiteRefIntensity)
                throw new Exception("White reference intensity must be enabled in Breeze for internal references");

            try
            {
                camera.OnTakeWhiteReference();

                Logger.Info("Take White Reference Internally");
                var whiteReferenceFrames = MeasurementSettings.RealWhiteReferenceFrames(camera);
                var whiteFrames = CaptureFrames(progress, camera, _cameraReader, whiteReferenceFrames, action);
                var darkReference = GetDark(camera, true);
                var frames = RawHelper.CreateWhiteIntensityFromWhiteAndDark(whiteFrames, darkReference, _workspace);
                frames.ZalneTiaHeader = camera.BinaryHeader;

                var whiteInternalReference =
                    new SpectralReference.WhiteInternalReference(frames, new MaxSignal(camera.MaxSignal), MeasurementSettings);
                // Do not apply white correction for white reference internal itself, but write it onto file
                WriteReference(camera, whiteInternalReference, ReferenceAction.Take);

                if (action == ReferenceAction.InitialInternal)
                {
                    ReferenceSettings.InitialInternalWhiteReference = whiteInternalReference.Average().Average();
                    ReferenceSettings.Save();
                }

                // This builds, sets and writes the derived white reference from the dark and the
                // internal reference. The method itself returns the internal reference.
                SetWhiteFromDarkAndIntensity(camera, darkReference, whiteInternalReference, camera.CameraId);
                return whiteInternalReference;
            }
            finally
            {
                camera.OnWhiteReferenceTaken();
            }
        }

        /// <summary>
        /// Memory actions never touch disk. While predicting, the write runs on a background task
        /// so acquisition is not held up, and the call returns before the file exists.
        /// </summary>
        public void WriteReference(ICamera camera, SpectralReference reference, ReferenceAction action, bool writeThreadIfPredicting = true)
        {
            if (action.Equals(ReferenceAction.Memory))
                return;

            if (writeThreadIfPredicting && State == RuntimeState.Predicting)
                ExceptionHandlingTask.Run(() => { WriteReference(camera, reference); });
            else
                WriteReference(camera, reference);
        }

        /// <summary>
        /// The path returned by the workspace is passed through unchanged.
        /// </summary>
        public string WriteReference(ICamera camera, SpectralReference reference)
        {
            return _workspace.WriteReferenceToFile(camera, reference);
        }

        /// <summary>
        /// The license is checked before any capture. During prediction the state stays Predicting
        /// and frames come from the running stream. Otherwise the state becomes
        /// CapturingMultipleFrames and frames go either to a new temp .raw file in disk mode or to
        /// memory. The finally block restores the prior state even on failure.
        /// </summary>
        private IRawFile CaptureFrames(IBreezeProgress? progress, ICamera camera, CameraReader cameraReader, FrameCount frameCount, ReferenceAction action)
        {
            _license.AssertLicense();
            var currentState = State;
            try
            {
                if (State != RuntimeState.Predicting)
                    State = RuntimeState.CapturingMultipleFrames;

                if (State == RuntimeState.Predicting)
                {
                    return cameraReader.CaptureFramesWhilePredicting(camera, frameCount.Value);
                }
                else
                {
                    if (_workspace.RuntimeSettings.DiskMode)
                    {
                        var filepath = FileHelper.CreateTempFile("", ".raw", _workspace.TempPath);
                        return cameraReader.CaptureFramesToDisk(camera, frameCount.Value, filepath, progress, action);
                    }
                    else
                    {
                        return cameraReader.CaptureFramesInMemory(camera, frameCount.Value, progress, action);
                    }
                }
            }
            finally
            {
                State = currentState;
            }
        }

        /// <summary>
        /// DarkAfter and DarkWr are cast down to their subclasses, so the reference object must
        /// actually be of the matching subclass or an InvalidCastException results. A null
        /// reference casts fine and clears the slot.
        /// </summary>
        public void SetDarkReference(SpectralReference.DarkReference? darkReference, SpectralReference.ReferenceType type, int? cameraId = 0)
        {
            switch (type)
            {
                case SpectralReference.ReferenceType.Dark:
                    SetDarkReference(darkReference, cameraId);
                    break;
                case SpectralReference.ReferenceType.DarkAfter:
                    SetDarkReferenceAfter((SpectralReference.DarkReferenceAfter?)darkReference, cameraId);
                    break;
                case SpectralReference.ReferenceType.DarkWr:
                    SetDarkReferenceWr((SpectralReference.DarkReferenceWr?)darkReference, cameraId);
                    break;
                default:
                    throw new Exception("Please handle new enum literal");
            }
        }

        public void SetDarkReference(SpectralReference.DarkReference? darkReference, int? cameraId = 0)
        {
            var references = References.DarkReference!;
            SetReference(references, darkReference, cameraId);
        }

        public void SetDarkReferenceAfter(SpectralReference.DarkReferenceAfter? darkReference, int? cameraId = 0)
        {
            var references = References.DarkReferenceAfter!;
            SetReference(references, darkReference, cameraId);
        }

        public void SetDarkReferenceWr(SpectralReference.DarkReferenceWr? darkReference, int? cameraId = 0)
        {
            var references = References.DarkReferenceWr!;
            SetReference(references, darkReference, cameraId);
        }

        /// <summary>
        /// All three dark slots are nulled in memory, but only files of type Dark are cleared
        /// through the cache.
        /// </summary>
        public void ClearDarkReferences(ICamera camera)
        {
            ClearDarkReferences(camera.CameraId);
            _referenceCache.ClearReferences(SpectralReference.ReferenceType.Dark, camera);
        }
        
        /// <summary>
        /// Only files belonging to the currently held references are cleared, one per dark type
        /// that has a reference, before all in-memory dark slots are nulled.
        /// </summary>
        public void ClearCurrentDarkReference(int? cameraId = 0)
        {
            foreach (var type in new[] { SpectralReference.ReferenceType.Dark, SpectralReference.ReferenceType.DarkAfter, SpectralReference.ReferenceType.DarkWr })
            {
                var darkReference = GetDarkReference(type, cameraId);
                if(darkReference != null)
                    _referenceCache.ClearReference(type, cameraId, darkReference.File!);
            }
            ClearDarkReferences(cameraId);
        }

        private void ClearDarkReferences(int? cameraId)
        {
            SetDarkReference(null, cameraId);
            SetDarkReferenceAfter(null, cameraId);
            SetDarkReferenceWr(null, cameraId);
        }

        public void SetWhiteReference(SpectralReference.WhiteReference? whiteReference, int? cameraId = 0)
        {
            var references = References.WhiteReference!;
            SetReference(references, whiteReference, cameraId);
        }

        /// <summary>
        /// The in-memory white is nulled, and the cache clears both White and WhiteIntensity files
        /// for the camera.
        /// </summary>
        public void ClearWhiteReferences(ICamera camera)
        {
            SetWhiteReference(null, camera.CameraId);
            _referenceCache.ClearReferences(SpectralReference.ReferenceType.White, camera);
            _referenceCache.ClearReferences(SpectralReference.ReferenceType.WhiteIntensity, camera);
        }

        /// <summary>
        /// Only the current white's own file is cleared through the cache, not the intensity files.
        /// </summary>
        public void ClearCurrentWhiteReference(int? cameraId = 0)
        {
            var whiteReference = GetWhiteReference(cameraId);
            if(whiteReference != null)
                _referenceCache.ClearReference(SpectralReference.ReferenceType.White, cameraId, whiteReference.File!);
            SetWhiteReference(null, cameraId);
        }

        /// <summary>
        /// A null cameraId maps to slot 0, and the id must be a valid index into the array. The
        /// previous reference is cleaned up unless it is the same instance, so re-setting an object
        /// does not clean it. Passing null empties the slot after cleaning up the old one.
        /// </summary>
        private static void SetReference<T>(T[] references, T? reference, int? cameraId = 0) where T : SpectralReference
        {
            var camId = cameraId ?? 0;
            if (!ReferenceEquals(reference, references[camId]))
                references[camId]?.CleanUp();

            references[camId] = reference!;
        }

        /// <summary>
        /// A null cameraId stores the header in slot 0.
        /// </summary>
        public void SetBinaryHeader(ZalneTiaHeader header, int? cameraId)
        {
            References.BinaryHeader[cameraId ?? 0] = header;
        }

        /// <summary>
        /// MinValue means no usable expiry: no reference, no validity configured, or capture
        /// settings changed after the reference was taken. For example, a reference dated 10:00
        /// with a two-hour validity is good until 12:00.
        /// </summary>
        public DateTimeOffset WhiteReferenceGoodUntilTime(int? cameraId = null)
        {
            var whiteReference = References.GetWhiteReference(cameraId);
            if (whiteReference != null && MeasurementSettings.WhiteReferenceValid != null)
            {
                if (MeasurementSettings.WhiteRefCaptureChanged > whiteReference.Date())
                    return DateTimeOffset.MinValue;

                return whiteReference.Date() + MeasurementSettings.WhiteReferenceValid.Value;
            }
            return DateTimeOffset.MinValue;
        }

        /// <summary>
        /// The dark counterpart follows the same rules, using DarkRefCaptureChanged and
        /// DarkReferenceValid.
        /// </summary>
        public DateTimeOffset DarkReferenceGoodUntilTime(int? cameraId = null)
        {
            var darkReference = References.GetDarkReference(cameraId);
            if (darkReference != null && MeasurementSettings.DarkReferenceValid != null)
            {
                if (MeasurementSettings.DarkRefCaptureChanged > darkReference.Date())
                    return DateTimeOffset.MinValue;

                return darkReference.Date() + MeasurementSettings.DarkReferenceValid.Value;
            }
            return DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Only Dark and White have expiry rules; any other type throws.
        /// </summary>
        public TimeSpan GetReferenceValidTimeSpan(SpectralReference.ReferenceType referenceType, int? cameraId = null)
        {
            return referenceType switch
            {
                SpectralReference.ReferenceType.Dark => GetReferenceValidTimeSpan(DarkReferenceGoodUntilTime(cameraId)),
                SpectralReference.ReferenceType.White => GetReferenceValidTimeSpan(WhiteReferenceGoodUntilTime(cameraId)),
                _ => throw new Exception("Please handle new enum literal")
            };
        }

        /// <summary>
        /// The result is returned as the text "True" or "False" rather than a bool. "True" only
        /// when a reference exists and settings changed after its date.
        /// </summary>
        public string GetDarkReferenceCaptureChanged(int? cameraId)
        {
            var darkReference = References.GetDarkReference(cameraId);
            if (darkReference != null && MeasurementSettings.DarkRefCaptureChanged > darkReference.Date())
                return "True";

            return "False";
        }

        public string GetWhiteReferenceCaptureChanged(int? cameraId)
        {
            var whiteReference = References.GetWhiteReference(cameraId);
            if (whiteReference != null && MeasurementSettings.WhiteRefCaptureChanged > whiteReference.Date())
                return "True";

            return "False";
        }

        public SpectralReference.WhiteReference? GetWhiteReference(int? cameraId = null)
        {
            return References.GetWhiteReference(cameraId);
        }

        public SpectralReference.DarkReference? GetDarkReference(SpectralReference.ReferenceType type, int? cameraId = null)
        {
            return type switch
            {
                SpectralReference.ReferenceType.Dark => GetDarkReference(cameraId),
                SpectralReference.ReferenceType.DarkAfter => GetDarkReferenceAfter(cameraId),
                SpectralReference.ReferenceType.DarkWr => GetDarkReferenceWr(cameraId),
                _ => throw new Exception("Please handle new enum literal")
            };
        }

        public SpectralReference.DarkReference? GetDarkReference(int? cameraId = null)
        {
            return References.GetDarkReference(cameraId);
        }

        public SpectralReference.DarkReference? GetDarkReferenceAfter(int? cameraId = null)
        {
            return References.GetDarkReferenceAfter(cameraId);
        }

        public SpectralReference.DarkReference? GetDarkReferenceWr(int? cameraId = null)
        {
            return References.GetDarkReferenceWr(cameraId);
        }

        public ReferenceSettings ReferenceSettings { get; }

        /// <summary>
        /// The last-event values are local to this loop and start at MinValue. A missing reference
        /// also yields MinValue, so absence alone never raises an event. The handler's return value
        /// decides whether the event counts: false leaves the last-event value untouched, so it is
        /// retried next second.
        /// </summary>
        private void SendReferenceOutdatedEventsWhenNeededAsync()
        {
            var darkReferenceGoodUntilTimeAtLastEvent = DateTimeOffset.MinValue;
            var whiteReferenceGoodUntilTimeAtLastEvent = DateTimeOffset.MinValue;

            _referencesOutdatedCheckExited.Reset();

            ExceptionHandlingTask.Run(_errorEventHandler, () =>
            {
                try
                {
                    while (!_exit)
                    {
                        var darkReferenceGoodUntilTime = DarkReferenceGoodUntilTime();
                        var whiteReferenceGoodUntilTime = WhiteReferenceGoodUntilTime();


                        // Example: the white is good until 12:00. At 12:00:01 the handler fires;
                        // if it returns true, 12:00 is recorded and no further event is raised
                        // until a new reference changes the expiry.
                        if (DateTimeOffset.Now > DarkReferenceGoodUntilTime() &&
                            darkReferenceGoodUntilTime != darkReferenceGoodUntilTimeAtLastEvent)
                            if (MeasurementSettings.DarkReferenceValid != null &&
                                _referenceOutdatedEventHandler!(SpectralReference.ReferenceType.Dark))
                                darkReferenceGoodUntilTimeAtLastEvent = darkReferenceGoodUntilTime;

                        if (DateTimeOffset.Now > whiteReferenceGoodUntilTime &&
                            whiteReferenceGoodUntilTime != whiteReferenceGoodUntilTimeAtLastEvent)
                            if (MeasurementSettings.WhiteReferenceValid != null &&
                                _referenceOutdatedEventHandler!(SpectralReference.ReferenceType.White))
                                whiteReferenceGoodUntilTimeAtLastEvent = whiteReferenceGoodUntilTime;
                        // The loop polls once per second with the default camera id.
                        Thread.Sleep(1000);
                    }
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception error)
                {
                    // Other errors go to the error handler and end the loop; the finally block
                    // still signals exit so CleanUp can return.
                    _errorEventHandler!(error);
                }
                finally
                {
                    _referencesOutdatedCheckExited.Set();
                }
            });
        }

        /// <summary>
        /// The method raises the exit flag, then waits up to ten seconds for the loop's exit
        /// signal.
        /// </summary>
        public void CleanUp()
        {
            _exit = true;
            _referencesOutdatedCheckExited.WaitOrThrow(TimeSpan.FromSeconds(10), "");
        }

        /// <summary>
        /// The condition is polled for up to fifteen seconds; on timeout the given message is used.
        /// </summary>
        public void WaitIdleOrThrow()
        {
            ThreadUtil.AwaitOrThrow(() => State == RuntimeState.Idle, Time.FifteenSeconds, "Time out waiting for idle state");
        }

        public void WaitIdleOrPredictingOrThrow()
        {
            ThreadUtil.AwaitOrThrow(() => State is RuntimeState.Idle or RuntimeState.Predicting, Time.FifteenSeconds, "Time out waiting for idle or prediction state");
        }

        /// <summary>
        /// When an internal factor is configured, the latest WhiteInternal file is used; otherwise
        /// the latest WhiteIntensity file. Null means no such file exists.
        /// </summary>
        public SpectralReference.WhiteIntensityReference? GetWhiteIntensity(ICamera camera)
        {
            if (ReferenceSettings.HasInternalFactor)
            {
                var whiteInternalFile = _referenceCache.GetLatestReferenceFilePath(SpectralReference.ReferenceType.WhiteInternal, camera);
                if (whiteInternalFile == null)
                    return null;

                return new SpectralReference.WhiteIntensityReference(whiteInternalFile);
            }

            var whiteIntensityFile = _referenceCache.GetLatestReferenceFilePath(SpectralReference.ReferenceType.WhiteIntensity, camera);
            if (whiteIntensityFile == null)
                return null;

            return new SpectralReference.WhiteIntensityReference(whiteIntensityFile);
        }

        /// <summary>
        /// The method prefers the latest DarkWr file and falls back to the latest Dark file. When
        /// neither exists, it returns null or throws, depending on the flag.
        /// </summary>
        private SpectralReference.DarkReference GetDark(ICamera camera, bool throwIfMissing)
        {
            var darkWrFile = _referenceCache.GetLatestReferenceFilePath(SpectralReference.ReferenceType.DarkWr, camera);
            if (darkWrFile == null)
                darkWrFile = _referenceCache.GetLatestReferenceFilePath(SpectralReference.ReferenceType.Dark, camera);
            if (darkWrFile != null)
                return new SpectralReference.DarkReference(darkWrFile);

            if (!throwIfMissing)
                return null;

            throw new CodedException(CodedMessage.MissingDarkReferenceFile);
        }

        public SpectralReference.WhiteReference SetWhiteFromDarkAndIntensity(ICamera camera,
            SpectralReference.DarkReference darkReference, SpectralReference.WhiteReference whiteReferenceIntensity,
            int? cameraId)
        {
            // A factor of 1.0 applies when no internal factor is configured.
            var factor = ReferenceSettings.HasInternalFactor ? ReferenceSettings.InternalFactor : 1.0f;
            var whiteFrames = RawHelper.CreateWhiteFromDarkAndIntensity(darkReference, whiteReferenceIntensity, factor, _workspace);
            whiteFrames.ZalneTiaHeader = UpdateZalneTiaHeader(camera, darkReference, whiteFrames.Count, whiteReferenceIntensity.ZalneTiaHeader!);
            // The timestamp comes from the intensity reference, so the new white's expiry counts
            // from the intensity's date, not from now.
            var whiteReference =
                new SpectralReference.WhiteReference(whiteFrames, new MaxSignal(camera.MaxSignal), MeasurementSettings)
                {
                    ReferenceTarget = whiteReferenceIntensity.ReferenceTarget,
                    TimeStamp = whiteReferenceIntensity.Date(),
                    Intensity = whiteReferenceIntensity, 
                    Dark = darkReference
                };
            SetWhiteReference(whiteReference, cameraId);
            // The write uses Take, so the derived white is always written to disk, and it becomes
            // current before the write.
            WriteReference(camera, whiteReference, ReferenceAction.Take);
            return whiteReference;
        }

        /// <summary>
        /// The given header is modified in place and returned; a null header returns null
        /// untouched. The averaged dark frame is flattened row-major: with 3 columns, row 1 and
        /// column 2 land at index 5.
        /// </summary>
        private static ZalneTiaHeader? UpdateZalneTiaHeader(ICamera camera, IRawFile? darkFrames, int numberOfFrames, ZalneTiaHeader zalneTiaHeader)
        {
            if (zalneTiaHeader == null)
                return null;

            if (darkFrames != null && darkFrames.Count > 0)
            {
                var avgDarkFrame = new AverageFrame(darkFrames);
                zalneTiaHeader!.background = new double[avgDarkFrame.Rows!.Value * avgDarkFrame.Columns!.Value];
                for (var row = 0; row < avgDarkFrame.Rows!.Value; row++)
                {
                    for (var col = 0; col < avgDarkFrame.Columns!.Value; col++)
                    {
                        zalneTiaHeader!.background[row * avgDarkFrame.Columns!.Value + col] =
                            avgDarkFrame[(WavelengthIndex)row, (PixelIndex)col];
                    }
                }

                // backgroundLast refers to the same array as background, not a separate copy.
                zalneTiaHeader.backgroundLast = zalneTiaHeader.background;
                zalneTiaHeader.numberOfBackground = darkFrames.Count;
            }

            zalneTiaHeader.numberOfFrames = numberOfFrames;
            zalneTiaHeader.acquisition_stoptime = ZalneTiaHeader.Hyspextime_t.Now;
            zalneTiaHeader.temperature_end = camera.Temperature;
            zalneTiaHeader.frames_skipped_at_start = zalneTiaHeader.frames_skipped_at_end = 0;
            return zalneTiaHeader;
        }

        /// <summary>
        /// MinValue maps to zero and past expiries are clamped to zero. For example, good until
        /// 12:00 gives 30 minutes at 11:30 and zero at 12:10.
        /// </summary>
        public static TimeSpan GetReferenceValidTimeSpan(DateTimeOffset referenceGoodUntilTime)
        {
            if (referenceGoodUntilTime == DateTimeOffset.MinValue)
                return TimeSpan.Zero;

            var rvt = referenceGoodUntilTime - DateTimeOffset.Now;
            if (rvt.Ticks < 0)
                rvt = TimeSpan.Zero;

            return rvt;
        }

        public MeasurementSettings MeasurementSettings { get; }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
