/*
 * Exposes a line profiler from the zalnetia SDK through the Camera device contract, each frame
 * being one line of float z values. Initialize takes a logger-callback reference, builds a fresh
 * manager and, via Configure, reads the settings file, requires exactly one detected profiler and
 * initializes it. A capture then runs PreCaptureFrames (fresh temp-file writer, frame buffer,
 * optional rate keeper, profiler start), repeated CaptureFrame calls that pull a profile, append
 * it to the file and hand its z values to OnFrameCallback, and PostCaptureFrames, which closes the
 * file and stops the profiler. ProfileBinPath names the file of the latest capture.
 */
using System;
using System.IO;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Device.Devices.Cameras.DataSize;
using static Jallavia.Hardware.Device.Devices.Cameras.Interleave;
using Camera = Jallavia.Hardware.Device.Devices.Cameras.Camera;

namespace Jallavia.Hardware.ZalneTia
{
    public class ZalneTiaLineProfiler : Camera, ICameraDevice
    {
        public string ProfileBinPath { get; private set; } = "";
        /// <summary>
        /// Owned by this instance, as it owns the profiler; Initialize replaces it, disposing the
        /// previous one first, and Dispose releases it. Detection uses a manager of its own.
        /// </summary>
        private zalnetia.ProfilerManager _manager;
        /// <summary>
        /// Recreated for every capture by PreCaptureFrames and closed by PostCaptureFrames.
        /// </summary>
        private zalnetia.ProfileWriter _writer;
        /// <summary>
        /// Set by Configure only when exactly one profiler is detected; ImageWidth and the capture
        /// methods read it.
        /// </summary>
        private zalnetia.Profiler3D _profiler;
        private float _maxSignal = 1000;
        /// <summary>
        /// Holds one profile line of z values and is reused for every frame of a capture.
        /// </summary>
        private DataBuffer _resultFrameDataBuffer;
        private bool _useExternalTrigger;
        /// <summary>
        /// Null when the external trigger is used, so frames then follow the trigger rather than
        /// FrameRate.
        /// </summary>
        private RateKeeper? _rateKeeper;
        private float _frameRate;
        private ZalneTiaLoggerCallback? _zalnetiaLoggerCallback;
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        public ZalneTiaLineProfiler(IRuntime runtime) : base(runtime)
        {
        }

        /// <summary>
        /// Uses a temporary manager, disposed on return, so detection does not touch any instance's
        /// manager; a device is reported only when exactly one profiler is found, otherwise the
        /// array is empty.
        /// </summary>
        public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
        {
            using var manager = new zalnetia.ProfilerManager();

            var settingsFile = arguments.GetValue("SettingsFile");
            if (!manager.readProfilerConfigFile(settingsFile) || !manager.detectProfilers() ||
                manager.getProfilerCount() != 1)
            {
                Logger.Warn("Unable to detect ZalneTia Line Profiler at: " + settingsFile);
                return Array.Empty<CameraTypeItem>();
            }

            return new[] { new CameraTypeItem("Profiler") };
        }


        public override void WaitUntilIgnoredFrames()
        {
        }

        private void Configure(string settingsFile)
        {
            // Failure to read the settings or to find exactly one profiler is only logged and
            // leaves _profiler unassigned; a failing init() is likewise only logged, and neither
            // case throws.
            if (!_manager.readProfilerConfigFile(settingsFile) || !_manager.detectProfilers() ||
                _manager.getProfilerCount() != 1)
            {
                Logger.Warn("Unable to detect ZalneTia Line Profiler at: " + settingsFile);
                return;
            }

            _profiler = _manager.getProfilerByIndex(0);

            if (_profiler.init() != zalnetia.ReturnCode.OK)
            {
                Logger.Error("Unable to initialize Line Profiler");
            }
        }

        /// <summary>
        /// One frame is a single line (ImageHeight is 1) whose width is the profile's point count.
        /// </summary>
        public override int ImageWidth => (int)_profiler.getProfileSize();

        public override bool Shutter => true;

        public override int ImageHeight => 1;

        public override float MaxSignal => _maxSignal;

        public override float Temperature => 0;

        public override DataSize DataSize => F32;

        public override Interleave Interleave => LINE;

        public override string Wavelengths => "670";
        public override string GetName => "ZalneTia Line Profiler";
        public override string GetCameraType => "Profiler";

        public override float IntegrationTime { get; set; }

        public override string RgbBands => "0;0;0";

        public override int? DarkReferenceFrameCountOverride => 1;

        public override bool HasReference => false;
        public override void OpenShutter()
        {
        }

        public override void PostCaptureFrames()
        {
            // The writer is closed and disposed, the profiler stopped, and pacing aborted and
            // dropped so the next PreCaptureFrames starts fresh.
            _writer.close();
            _writer.Dispose();
            _profiler.stop();
            _rateKeeper?.Abort();
            _rateKeeper = null;
        }

        public override void PreCaptureFrames()
        {
            // A writer left from an earlier capture is disposed before a new one is made.
            _writer?.Dispose();

            _writer = new zalnetia.ProfileWriter();
            // Each capture gets a fresh, uniquely named file in the temp folder; it is created
            // empty first and then opened by the writer, and a failed open throws IOException.
            ProfileBinPath = Path.Combine(Path.GetTempPath(), $"zalnetia_profile_{Guid.NewGuid():N}.bin");
            File.Create(ProfileBinPath).Dispose();
            if (!_writer.open(ProfileBinPath))
            {
                Logger.Warn("Failed to open profile writer");
                throw new IOException("Failed to open profile writer: " + ProfileBinPath);
            }


            _resultFrameDataBuffer?.Clear();
            // Sized as ImageWidth times the integer value of DataSize, the space that copyToBytes
            // fills on each frame.
            _resultFrameDataBuffer = new DataBuffer(ImageWidth * (int)DataSize, 0);

            // Only internal triggering paces frames, at the current FrameRate.
            if (!_useExternalTrigger)
            {
                _rateKeeper = new RateKeeper(FrameRate);
            }

            var ret = _profiler.start();
            if (ret != zalnetia.ReturnCode.OK)
            {
                Logger.Error("Failed to start profiler: " + ret);
                throw new InvalidOperationException("Failed to start profiler: " + ret);
            }

            // Frame numbers restart at 0 for each capture.
            FrameNumber = 0;
        }

        public override float FrameRate
        {
            get => _frameRate;
            // A change reaches a running capture through the rate keeper; without one the value is
            // used at the next PreCaptureFrames.
            set
            {
                _frameRate = value;
                _rateKeeper?.UpdateFrameRate(_frameRate);
            }
        }

        public override void CaptureFrame()
        {
            _rateKeeper?.WaitIfNeeded();
            var uniformProfile = _profiler.getUniformProfile();
            // A profile without meta is dropped without advancing FrameNumber or notifying the
            // callback.
            if (uniformProfile.meta == null)
            {
                return;
            }

            // Reference captures are still delivered to the callback but kept out of the profile
            // file.
            if (!OnFrameCallback.IsReferenceCapture)
            {
                _writer.addUniformProfileLine(uniformProfile);
            }

            uniformProfile.z_values.copyToBytes(_resultFrameDataBuffer.Data);
            // Post-increment: the first frame is reported as 0, and the trace below shows how many
            // frames have been delivered so far.
            OnFrameCallback.OnFrame(_resultFrameDataBuffer, PrecisionTime.UtcTicks, FrameNumber++);

            Logger.TraceDebounced($"Frame number: {FrameNumber}", "profilerFrame");
        }

        public override void CloseShutter()
        {
        }

        public override void Initialize(CommandArgs arguments)
        {
            // Takes a reference on the shared SDK logger callback, released again in Dispose.
            _zalnetiaLoggerCallback = ZalneTiaLoggerCallback.GetLoggerCallback(null);
            _manager?.Dispose();
            _manager = new zalnetia.ProfilerManager();

            // SettingsFile is required; ExternalTrigger defaults to true and MaxSignal to 1000.
            Configure(arguments.GetValueOrThrowException("SettingsFile"));
            _useExternalTrigger = arguments.GetValueBool("ExternalTrigger", true);

            _maxSignal = arguments.GetValueFloat("MaxSignal", 1000);

            if(_useExternalTrigger)
                Logger.Info("Using external trigger");
        }

        /// <summary>
        /// After the base cleanup, releases this instance's reference on the shared logger callback
        /// and then the manager.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _zalnetiaLoggerCallback?.Dispose();
            _manager?.Dispose();
        }
    }
}
