/*
 * Counts and forwards camera frames to a capture action for one session. It drops frames while
 * ignoring is on, once the frame limit is reached, or when a frame carries no data. Drivers call
 * OnFrame either with a ready PixelLineWithTimestamp or with raw buffer fields that fill one
 * reused instance; each accepted frame is checked for gaps in frame numbers, then passed to the
 * action. PushTask runs a supplied action in a loop on a Task until the camera's session id
 * changes or the limit is reached. Any exception from that action is recorded so that
 * ThrowIfException can rethrow it on the caller's side.
 */
using System;
using System.Threading.Tasks;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Hardware.Device.Devices.Cameras
{
    public class OnFrameCallback
    {
        private readonly Action<PixelLineWithTimestamp> _onFrameAction;

        /// <summary>
        /// Reused by every raw OnFrame call, so the action receives this same object each time.
        /// Anything the action keeps must be copied first, because the next frame overwrites it. It
        /// starts with frame number -1 and no pixel data.
        /// </summary>
        private readonly PixelLineWithTimestamp _pixelLine = new(-1);

        private readonly int _sessionId;

        private readonly int _maxFrameCount;

        private Exception _lastException;
        
        private long _expectedFrame;

        private readonly CameraLogger _cameraLogger;

        public bool IgnoreFrames { get; private set; }

        public int FramesCaptureCount { get; private set; }

        public int IgnoreFrameCount { get; set; }

        public bool IsReferenceCapture { get; init; }

        public OnFrameCallback(Action<PixelLineWithTimestamp> onFrameAction, int frameCount, int sessionId,
            int cameraId, bool ignoreFrames, bool showLogger)
        {
            _onFrameAction = onFrameAction;
            _sessionId = sessionId;
            // A negative frameCount means no limit, so -1 becomes int.MaxValue. A frameCount of 0
            // makes Finished true at once, so every frame is ignored.
            _maxFrameCount = frameCount >= 0 ? frameCount: int.MaxValue;
            _pixelLine.CameraId = cameraId;
            IgnoreFrames = ignoreFrames;
            // Only camera 0 with showLogger on gets a logger. With bool operands, & gives the same
            // result as &&, just without short-circuiting.
            _cameraLogger = cameraId == 0 & showLogger? DiagnosticManager.GetInstance().CameraLogger : null;
        }

        public bool OnFrame(PixelLineWithTimestamp pixelLine, int bufferSize)
        {
            // All three drop reasons count toward IgnoreFrameCount, so HasIgnoredFrames also turns
            // true after the limit is reached or when a frame arrives without data.
            if (IgnoreFrames || Finished || pixelLine.PixelData == null)
            {
                IgnoreFrameCount++;
                return false;
            }

            Log(pixelLine, bufferSize);
            _onFrameAction.Invoke(pixelLine);
            // The count rises only after the action returns. If the action throws, the frame is
            // not counted and the exception propagates to the driver.
            FramesCaptureCount++;
            return true;
        }

        public bool OnFrame(DataBuffer data, long inTime, long frameNumber, int bufferSize = 0, float temperature = 0f)
        {
            _pixelLine.PixelData = data;
            _pixelLine.InTime = inTime;
            _pixelLine.FrameNumber = frameNumber;
            _pixelLine.Temperature = temperature;
            return OnFrame(_pixelLine, bufferSize);
        }

        public void Log(PixelLineWithTimestamp pixelLine, int bufferSize)
        {
            // The gap check skips the first frame, because _expectedFrame starts at 0. For
            // example, after frame 10 the expected frame is 11; if frame 14 arrives the delta is
            // 3, and a frame number at or below the expected one gives 0.
            if (_cameraLogger != null && _expectedFrame > 0)
            {
                int delta = (int)Math.Max(pixelLine.FrameNumber - _expectedFrame, 0);
                _cameraLogger.OnFrame(pixelLine.FrameNumber, bufferSize, delta);
            }
            // This update runs even without a logger, so logging can rely on the previous frame
            // number at any time.
            _expectedFrame = pixelLine.FrameNumber + 1;
        }

        public bool NotFinishedSession(int sessionId)
        {
            // This turns false as soon as the camera starts a new session id, which is what ends
            // the PushTask loop of an older session.
            return _sessionId == sessionId && FramesCaptureCount < _maxFrameCount;
        }

        public bool Finished => FramesCaptureCount >= _maxFrameCount;

        public bool NotFinished => FramesCaptureCount < _maxFrameCount;

        public bool HasIgnoredFrames()
        {
            return IgnoreFrameCount > 0;
        }

        public void StopIgnoringFrames()
        {
            IgnoreFrames = false;
        }

        public class PushTask
        {
            private readonly Task _callbackTask;
            /// <summary>
            /// The task starts as soon as the constructor runs. The loop has no pause between
            /// calls, so the pace is set entirely by how long the action takes to return.
            /// </summary>
            internal PushTask(Camera camera, OnFrameCallback frameCallback, Action action)
            {
                _callbackTask = Task.Run(() =>
                {
                    while (frameCallback.NotFinishedSession(camera.SessionId))
                    {
                        // An exception from the action ends the loop and leaves the task faulted
                        // after TryAction has recorded it.
                        frameCallback.TryAction(action);
                    }
                });
            }

            public void WaitFinished()
            {
                // The wait ends once the task has completed, faulted or not. It does not surface
                // the task's exception, which ThrowIfException does. If the limit passes first, it
                // throws with the timeout in compact form.
                Time timeOut = new Seconds(5000);
                ThreadUtil.AwaitOrThrow(() => _callbackTask.IsCompleted, timeOut,
                    $"Timeout ({timeOut.Compact()}) waiting callback task to finish");
            }
        }

        internal void TryAction(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                // Storing the exception before the bare rethrow keeps it available to
                // ThrowIfException, while throw; keeps the original stack for the task.
                _lastException = e;
                throw;
            }
        }

        public void ThrowIfException()
        {
            // ExceptionDispatchInfo rethrows with the original stack trace preserved.
            // _lastException is never cleared, so every later call throws the same exception
            // again.
            if (_lastException != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_lastException).Throw();
        }

        /// <summary>
        /// The returned task is already running when this returns.
        /// </summary>
        public PushTask CreatePushTask(Camera camera, Action action)
        {
            return new PushTask(camera, this, action);
        }
    }
}
