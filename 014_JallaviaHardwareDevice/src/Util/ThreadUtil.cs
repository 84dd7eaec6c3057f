using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Jallavia.Hardware.Device.Util
{
    public static class ThreadUtil
    {
        public static void Sleep(int millis)
        {
            Thread.Sleep(millis);
        }
        public static void Sleep(Time time)
        {
            // The cast keeps the low 32 bits, so values above int.MaxValue become negative ms;
            // Thread.Sleep treats -1 as infinite and throws on other negative values.
            Sleep((int)time.Ms);
        }
        public static void AwaitOrThrow(Func<bool> callback, Time timeout, string timeoutMessage)
        {
            AwaitOrThrow(callback, new Time.MilliSeconds(10), timeout, timeoutMessage);
        }
        public static void AwaitOrThrow(ManualResetEvent manualResetEvent, Time timeout, CancellationToken? token = null)
        {
            var waitHandles = new List<WaitHandle> { manualResetEvent };
            if (token.HasValue)
            {
                waitHandles.Add(token!.Value.WaitHandle);
            }
            // Returns when the event is set or the token is cancelled; a cancelled token does not
            // throw.
            if (WaitHandle.WaitAny([.. waitHandles], timeout.TimeSpan) == WaitHandle.WaitTimeout)
            {
                throw new TimeoutException("Task timeout");
            }
        }
        public static void AwaitOrThrow(ManualResetEventSlim manualResetEvent, Time timeout, CancellationToken? token = null)
        {
            var waitHandles = new List<WaitHandle> { manualResetEvent.WaitHandle };
            if (token.HasValue)
            {
                waitHandles.Add(token!.Value.WaitHandle);
            }
            if (WaitHandle.WaitAny([.. waitHandles], timeout.TimeSpan) == WaitHandle.WaitTimeout)
            {
                throw new TimeoutException("Task timeout");
            }
        }
        public static void AwaitOrThrow(Func<bool> callback, Time sleepInterval, Time timeout, string timeoutMessage, CancellationToken? token = null)
        {
            if (!AwaitAndReturn(callback, sleepInterval, timeout, token ?? CancellationToken.None))
            {
                throw new TimeoutException(timeoutMessage);
            }
        }

        public static bool AwaitAndReturn(Func<bool> callback, Time sleepInterval, Time timeout)
        {
            return AwaitAndReturn(callback, sleepInterval, timeout, CancellationToken.None);
        }

        /// <summary>
        /// Waits on the callback until desired return or timeout
        /// </summary>
        /// <param name="predicate">Predicate that should return true when desired condition is reached</param>
        /// <param name="checkInterval">How often to wait between predicate () executions</param>
        /// <param name="timeOut">Timeout: Max time that is allowed to elapse</param>
        /// <param name="cancellationToken"></param>
        /// <returns>
        /// <c>true</c> If predicate () returned true before timeOut, </br>
        /// <c>false</c> otherwise
        /// </returns>
        public static bool AwaitAndReturn(Func<bool> predicate, Time checkInterval, Time timeOut, CancellationToken cancellationToken)
        {
            // The predicate is checked once before any wait, so a condition that is already true
            // returns at once even when the timeOut is zero.
            if (predicate()) { return true; }

            WaitHandle waitHandle = cancellationToken.WaitHandle;
            TimeSpan sleepSpan = checkInterval.TimeSpan;

            var stopwatch = Stopwatch.StartNew();
            // Time spent inside the predicate counts toward the timeOut. The last wait can overrun
            // the timeOut by up to one interval.
            while (stopwatch.ElapsedMilliseconds < timeOut.Ms)
            {
                // Non-blocking wait
                waitHandle.WaitOne(sleepSpan);

                // If the token is cancelled, exit the loop
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // Return value if successful
                if (predicate())
                {
                    return true;
                }
            }

            return false;
        }

    }
}
