/*
 * Drives camera capture and turns the camera's pixel lines into RawFrame objects. CaptureLines
 * starts the camera on a background task and blocks until the camera signals that capture began or
 * an error occurs. CaptureFrames adds frame construction, optional frame reuse and frame-ratio
 * duplication on top of it. The synchronous helpers wait for the task with a timeout and progress
 * cancellation, then collect the frames in memory or stream them to a raw file with a header and
 * an average frame. Errors from the capture task are kept in _raisedException and rethrown to the
 * synchronous caller. A second handler lets CaptureFramesWhilePredicting copy frames from a
 * capture that is already running.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api
{
    public class CameraReader
    {
        /// <summary>
        /// Static and shared by every reader. Above 1, each captured frame is delivered extra times
        /// so that deliveries approach FrameRatio times the captured lines. At 1 or below, no
        /// duplicates are made.
        /// </summary>
        public static float FrameRatio = 1;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private ICamera _camera;
        /// <summary>
        /// Set by the capture task's error callback or by a faulted wait, and rethrown by the
        /// synchronous CaptureFrames. Reset at the start of each CaptureLines.
        /// </summary>
        private Exception _raisedException;
        /// <summary>
        /// Secondary consumer, set only during CaptureFramesWhilePredicting. It receives every
        /// frame the primary handler receives, duplicates included.
        /// </summary>
        private FrameCapturedEventHandler CaptureWhileReadingAsyncFrameCapturedEventHandler { get; set; }
        /// <summary>
        /// Must be created by InitiateReuseQueue before any capture with reuseFrames set, because
        /// CaptureFrames dequeues from it directly.
        /// </summary>
        private RtConcurrentQueue<RawFrame> _reuseQueue;

        public Task CaptureLines(in ICamera camera, int frameCount, System.Action<PixelLineWithTimestamp> onFrameAction, System.Action captureFinished = null,
            System.Action<Exception> errorEventHandler = null, ReferenceHandler.ReferenceAction? referenceAction = null)
        {
            _raisedException = null;
            // Waits for any capture still running on the previous camera before switching cameras.
            _camera?.WaitWhileCapturing();
            _camera = camera;

            using var captureStarted = new ManualResetEventSlim(false);
            // The first delegate is the error handler. It records and reports the exception and
            // also sets captureStarted, so the Wait below cannot hang when capture fails before it
            // starts.
            var task = ExceptionHandlingTask.Run(exception =>
            {
                Logger.Error(exception);
                _raisedException = exception;
                errorEventHandler?.Invoke(exception);
                captureStarted.Set();
            }, () =>
            {
                // Both flags are derived from referenceAction; with no action both are false.
                // captureFinished runs only when Capture returns normally.
                _camera.Capture(onFrameAction, frameCount, captureStarted,
                    referenceAction == ReferenceHandler.ReferenceAction.TakeIgnoreFrames, referenceAction == ReferenceHandler.ReferenceAction.Take);
                captureFinished?.Invoke();
            });
            // The caller gets the task only once capture has started or failed.
            captureStarted.Wait();
            return task;
        }

        public Task CaptureFrames(ICamera camera, int frameCount, bool reuseFrames, FrameCapturedEventHandler frameCapturedEventHandler, System.Action captureFinished = null,
            System.Action<Exception> errorEventHandler = null, ReferenceHandler.ReferenceAction? referenceAction = null)
        {
            // The camera layout is read once per call rather than once per line.
            var interleave = camera.Interleave;
            var byteOrder = camera.ByteOrder;
            BandCount rows = new BandCount(camera.ImageHeight); // Actual image height, not Bands, since each row is a wavelength
            LineWidth columns = new LineWidth(camera.ImageWidth);
            BandNames bandNames = BandNames.FromSemiColonSeparatedWavelengthList(camera.Wavelengths);
            var dataSize = camera.DataSize;
            float frameRatioSum = 0;
            return CaptureLines(camera, frameCount, pixelLine =>
            {
                // With reuse on, a pooled frame is taken or created, and setting ReuseQueue lets
                // it be returned there later. Without reuse, each line gets a new frame.
                RawFrame frame = reuseFrames ? _reuseQueue.DequeueOrCreate() : null;
                frame ??= RawHelper.CreateFrame(dataSize, rows, columns, bandNames);
                if (reuseFrames)
                {
                    frame.ReuseQueue = _reuseQueue;
                }

                frame.CopyFromBuffer(pixelLine, interleave, byteOrder);

                if (camera.FlipPixels)
                {
                    frame.FlipPixels();
                }

                frameCapturedEventHandler(frame);
                CaptureWhileReadingAsyncFrameCapturedEventHandler?.Invoke(frame);

                // Example with FrameRatio 1.5: on the first line the sum is 1.5, ratio is 0 and
                // the sum drops to 0.5, so there is no extra delivery. On the second line the sum
                // is 2.0, ratio is 1 and the sum drops to 0, giving one extra delivery, so two
                // lines yield three deliveries. Duplicates are the same frame object, and the sum
                // carries over only within this capture.
                if (FrameRatio > 1)
                {
                    frameRatioSum += FrameRatio;
                    var ratio = (int)(frameRatioSum - 1);
                    frameRatioSum -= ratio + 1;
                    for (int i = 0; i < ratio; i++)
                    {
                        frameCapturedEventHandler(frame);
                        CaptureWhileReadingAsyncFrameCapturedEventHandler?.Invoke(frame);
                    }
                }
            }, captureFinished, errorEventHandler, referenceAction);
        }

        public List<RawFrame> CaptureFrames(ICamera camera, int frameCount, IBreezeProgress progress = null, ReferenceHandler.ReferenceAction? referenceAction = null)
        {
            // Blocks until the capture ends, is cancelled or times out, and returns the frames
            // collected so far.
            return CaptureFramesInMemory(camera, frameCount, progress, referenceAction).ReadFrames();
        }

        public IRawFile CaptureFramesInMemory(ICamera camera, int frameCount, IBreezeProgress progress = null, ReferenceHandler.ReferenceAction? referenceAction = null)
        {
            var rawFrames = new List<RawFrame>(frameCount);
            CaptureFrames(camera, frameCount, frame =>
            {
                rawFrames.Add(frame);
            }, progress, referenceAction);
            // The header's frame count is the number actually captured, which can be less than
            // frameCount after a timeout.
            return new CachedRawFile(rawFrames, new RawHeader(camera, new FrameCount(rawFrames.Count)), camera.BinaryHeader);
        }

        public IRawFile CaptureFramesToDisk(ICamera camera, int frameCount, string file, IBreezeProgress progress = null, ReferenceHandler.ReferenceAction? referenceAction = null)
        {
            var binaryOffset = RawHeader.FindHeaderFileByRaw(file);
            var header = new RawHeader(camera, null) { File = binaryOffset };
            using RawFileFrameWriter writer = new RawFileFrameWriter(file, header);
            var binaryHeader = camera.BinaryHeader;
            // The header is written before any frame, and the offset it returns is kept in the
            // header.
            header.HeaderOffset = writer.WriteRawHeader(binaryHeader);
            AverageFrame averageFrame = new AverageFrame(header);
            try
            {
                CaptureFrames(camera, frameCount, frame =>
                {
                    writer.WriteFrame(frame);
                    averageFrame.Add(frame);
                }, progress, referenceAction);
            }
            finally
            {
                // Runs even when capture throws or is cancelled. The header is rewritten with the
                // count the writer actually wrote and the average is finished, keeping the file
                // consistent with its data before the exception propagates.
                header.FrameCount = writer.LineCount;
                RawFileHeaderWriter.WriteHeader(header);
                averageFrame.Finish();
            }

            RawFile rawFile = new RawFile(file);
            rawFile.SetAverageFrame(averageFrame);
            return rawFile;
        }

        void CaptureFrames(ICamera camera, int frameCount, System.Action<RawFrame> frameProcessor, IBreezeProgress progress, ReferenceHandler.ReferenceAction? referenceAction)
        {
            // A frame count of zero returns at once, without starting the camera or touching
            // progress.
            if (frameCount == 0)
            {
                return;
            }
            progress?.SetMaximumAndReset(frameCount);

            Time timeOut = camera.TimeOut(frameCount);
            // The linked token cancels on progress cancellation or on the camera's timeout for
            // this frame count, whichever comes first.
            using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(progress?.Token ?? CancellationToken.None);
            tokenSource.CancelAfter(timeOut.TimeSpan);
            var actualCaptured = 0;
            Task task = null;
            try
            {
                task = CaptureFrames(camera, frameCount, false, frame =>
                    {
                        frameProcessor(frame);
                        progress?.IncStep();
                        actualCaptured++;
                    },
                    () => progress?.Finished(), null, referenceAction);
                // Cancellation or timeout surfaces as OperationCanceledException. The two cases
                // are told apart after the finally, by checking the progress token and the task.
                task.Wait(tokenSource.Token);
            }
            catch (AggregateException e)
            {
                // A faulted capture task stores its inner exception for the rethrow below.
                _raisedException = e.InnerException ?? e;
            }
            catch (OperationCanceledException)
            {
                // Operation cancelled...no ops needed            
            }
            finally
            {
                // Finished is also called from the capture-finished callback, so it can run twice.
                progress?.Finished();
            }
            // User cancellation stops the camera and throws. A timeout only stops the camera and
            // logs, so callers receive the partial frames.
            if (progress?.Token.IsCancellationRequested == true)
            {
                camera.StopCapture();
                throw new CodedException(CodedMessage.ProgressAborted);
            }
            if (task?.IsCompleted == false)
            {
                camera.StopCapture();
                Logger.Warn($"Capture timed out. Frames captured: {actualCaptured}/{frameCount}. Timeout limit: {timeOut.Compact()}");
            }

            if (_raisedException != null)
            {
                // Rethrows with the original stack trace, including errors recorded by the
                // CaptureLines error callback.
                ExceptionDispatchInfo.Capture(_raisedException).Throw();
            }
        }

        /// <summary>
        /// Needs a capture already running through CaptureFrames on this reader; it only taps that
        /// stream, keeping the first frameCount frames. It throws if they do not arrive within the
        /// camera's timeout.
        /// </summary>
        public CachedRawFile CaptureFramesWhilePredicting(ICamera camera, int frameCount)
        {
            try
            {
                List<RawFrame> rawFrames = new List<RawFrame>(frameCount);
                CaptureWhileReadingAsyncFrameCapturedEventHandler = frame =>
                {
                    if (rawFrames.Count < frameCount)
                    {
                        rawFrames.Add(frame);
                    }
                };

                ThreadUtil.AwaitOrThrow(() => rawFrames.Count >= frameCount, camera.TimeOut(frameCount), "Timeout reading frames while predicting");
                return new CachedRawFile(rawFrames, new RawHeader(camera, new FrameCount(frameCount)), camera.BinaryHeader);
            }
            finally
            {
                // Ensure delegate is always removed, even if the call above throws.
                CaptureWhileReadingAsyncFrameCapturedEventHandler = null;
            }
        }

        public RtConcurrentQueue<RawFrame> InitiateReuseQueue(ICamera camera, int size)
        {
            DataSize dataSize = camera.DataSize;
            BandCount rows = new BandCount(camera.ImageHeight);
            LineWidth columns = new LineWidth(camera.ImageWidth);
            BandNames bandNames = BandNames.FromSemiColonSeparatedWavelengthList(camera.Wavelengths);
            // Any previous pool is cleared before it is replaced.
            _reuseQueue?.Clear();
            // The factory builds frames with this camera's geometry, so frames created on demand
            // match the lines being copied into them.
            _reuseQueue = new RtConcurrentQueue<RawFrame>(size, () => RawHelper.CreateFrame(dataSize, rows, columns, bandNames));
            _reuseQueue.EnsureAtCapacity(0.1);
            return _reuseQueue;
        }

        public void StopReadFrames()
        {
            // Uses the camera from the last CaptureLines call, so a capture must have been started
            // on this reader first.
            _camera.StopCapture();
            _reuseQueue?.Clear();
        }

        public delegate void FrameCapturedEventHandler(RawFrame frame);
    }
}
