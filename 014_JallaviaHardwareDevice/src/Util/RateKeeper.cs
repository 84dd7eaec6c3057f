using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Jallavia.Hardware.Device.Util
{
    /// <summary>
    /// Drift-free frequency limiter for camera / motor loops.
    ///
    /// How it stays in the correct frame rate:
    /// • it works with absolute timestamps (Stopwatch.GetTimestamp) rather than per-iteration delta
    /// • every successful frame we advance the target by the fixed frame period,
    ///   so there's no accumulated error regardless of how long the caller takes.
    ///
    /// Accuracy improvements:
    /// 1) Windows timer resolution is boosted to ~1 ms via winmm (timeBeginPeriod),
    ///    restored on process exit (avoids Sleep() rounding up to 15 ms).
    /// 2) Final busy-wait uses Thread.SpinWait, Thread.Yield() and an occasional Thread.Sleep(0)
    ///    so we don't starve the thread that generates the frames.
    /// 3) Handles GC, context switches, APC, etc. by skipping the periods that were missed
    ///    while keeping the schedule aligned to the fixed frame period.
    ///
    /// Usage:
    /// var keeper = new RateKeeper(60.0); //  Target 60 FPS
    /// while (running)
    /// {
    ///     //  …acquire frame…
    ///     keeper.WaitIfNeeded();
    /// }
    /// </summary>
    public sealed class RateKeeper
    {
        private static readonly long TicksPerSecond = Stopwatch.Frequency;   // typically 10 000 000
        /// <summary>
        /// Periods of 4 ms or less (250 Hz and up) skip Thread.Sleep and use only the busy-wait.
        /// </summary>
        private static readonly long ShortFrameTicks = TicksPerSecond / 250; // < 4 ms frames skip the Sleep stage

        /// <summary>Frame period in Stopwatch ticks.</summary>
        private long _desiredFrameTicks;

        /// <summary>Starting timestamp. Resets along with <see cref="Reset"/> and the 1-hour rebase.</summary>
        private long _startTimestamp;

        /// <summary>Absolute timestamp in Stopwatch ticks for *this* iteration.</summary>
        private long _nextDeadline;
        /// <summary>
        /// When true the first call to <see cref="WaitIfNeeded"/> waits for the first deadline, otherwise the first call only primes the schedule and returns immediately.
        /// </summary>
        private readonly bool _waitOnFirstCall;

        /// <summary>Whether <see cref="WaitIfNeeded"/> has been called once since construction / <see cref="Reset"/>.</summary>
        private bool _firstCall = true;

        /// <summary>Temporarily exposed variable if we want to stop execution or skip waiting for next frame</summary>
        private volatile bool _abort;

        /// <summary>
        /// Boost the calling thread's <see cref="Thread.Priority"/> to
        /// <see cref="ThreadPriority.AboveNormal"/> on the first
        /// <see cref="WaitIfNeeded"/> call.
        /// Reduces scheduling jitter from the OS substantially without elevating to
        /// REALTIME (which would starve UI / ALV / OGX poll threads).
        /// </summary>
        private readonly bool _boostThreadPriority;
        /// <summary>
        /// Stays set after Reset, so the priority boost is attempted only once per instance.
        /// </summary>
        private bool _priorityBoosted;

        /// <summary>How often (hours) we rebase the origin to avoid over-flow / drift accumulation.</summary>
        private const int RebaseHours = 1;

        /// <summary>
        /// Sleep is used only while at least 3 ms remain. It wakes 1 ms early to allow for OS
        /// oversleep, and the spin stage covers the rest.
        /// </summary>
        private const int SleepGateMs = 3;   // use OS sleep only when we know we have ≥3 ms
        private const int SafetyMarginMs = 1;   // wake up this long before the deadline
        /// <param name="desiredFrequency">Target frames per second (must be &gt; 0)</param>
        /// <param name="waitOnFirstCall">First call to WaitIfNeeded() blocks until an aligned tick is reached</param>
        /// <param name="boostThreadPriority">Raise the calling thread to AboveNormal on the first WaitIfNeeded() call</param>
        public RateKeeper(double desiredFrequency, bool waitOnFirstCall = true,
            bool boostThreadPriority = true)
        {
            // Triggers the static constructor that requests 1 ms timer resolution once per
            // process.
            TimerResolution.Ensure();

            _waitOnFirstCall = waitOnFirstCall;
            _boostThreadPriority = boostThreadPriority;
            UpdateFrameRate(desiredFrequency);
        }

        
        public void UpdateFrameRate(double desiredFrequency)
        {
            // A zero or negative rate is clamped to 1 Hz to avoid dividing by zero. Example with a
            // 10 MHz clock at 60 Hz: the period is round(166666.67) = 166667 ticks.
            if (desiredFrequency <= 0) { desiredFrequency = 1; }
            _desiredFrameTicks = (long)Math.Round(TicksPerSecond / desiredFrequency);
            // Hard reset drift clock
            Reset();
        }

        /// <summary>Achieved frequency based on the fixed frame duration.</summary>
        public double Fps => (double)TicksPerSecond / _desiredFrameTicks;

        /// <summary>
        /// Resets internal timestamps so the next <see cref="WaitIfNeeded"/> aligns from “now”.
        /// Does not warm up the caches — the caller should do that if required.
        /// </summary>
        [SuppressMessage("ReSharper", "RedundantBitwiseInversion")]
        public void Reset()
        {
            // Reset clears an abort, so a keeper that was aborted waits again after a frame-rate
            // change.
            _abort = false;
            _firstCall = true;
            _startTimestamp = Now();
            _nextDeadline = _startTimestamp + _desiredFrameTicks;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static long Now() => Stopwatch.GetTimestamp();

        public void WaitIfNeeded()
        {
            if (_firstCall)
            {
                _firstCall = false;
                // Setting thread priority can throw on some platforms or hosts; a failure only
                // loses the boost.
                if (_boostThreadPriority && !_priorityBoosted)
                {
                    try
                    {
                        Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                        _priorityBoosted = true;
                    }
                    catch { /* never fatal */ }
                }
                // Without waitOnFirstCall the schedule starts from this call instead of from
                // construction or Reset.
                if (!_waitOnFirstCall)
                {
                    // Don't sleep this frame; set the next deadline and let the next call wait
                    _nextDeadline = Now() + _desiredFrameTicks;
                    return;
                }
            }

            // After Abort every call returns at once and the deadline stops advancing, until Reset
            // or UpdateFrameRate.
            if (_abort) { return; }

            long now = Now();
            bool shortFrame = _desiredFrameTicks <= ShortFrameTicks;

            // Sleep stage
#pragma warning disable S2622
            if (!shortFrame)
            {
                while (true)
                {
                    long remainingTicks = _nextDeadline - now;
                    if (remainingTicks <= 0 || _abort) { break; }
                    // Integer division rounds down, so the sleep time is never overestimated.
                    long remainingMs = remainingTicks * 1000L / TicksPerSecond;
                    if (remainingMs < SleepGateMs) { break; }
                    Thread.Sleep((int)Math.Max(1, remainingMs - SafetyMarginMs));
                    now = Now();
                }
            }

            // Final busy-wait stage
            int spins = 0;
            // now is reloaded on each check, so the value used below is the actual wake-up time.
            while (((now = Now()) < _nextDeadline) && !_abort)
            {
                // This call is the CPU-relax hint for hyper-threading and pipelines.
                Thread.SpinWait(64);
                // ~1 µs per 64 spins on a modern CPU, so Yield adds negligible jitter
                if ((++spins & 1023) == 0) { Thread.Yield(); }
                // Sleep(0) gives up the time slice only while more than 1 ms remains, so the final
                // millisecond is pure spin.
                if (!shortFrame)
                {
                    // Avoid starving other threads while also not sleeping
                    if ((_nextDeadline - now) * 1000L / TicksPerSecond > 1)
                    { Thread.Sleep(0); }
                }
            }
            if (!_abort)
            {
                // Advance target by one or more periods. After a long stall
                // (background load, debugger, GC) the missed periods are skipped
                // so the next deadline lies in the future on the same phase.
                if (now <= _nextDeadline)
                {
                    _nextDeadline += _desiredFrameTicks;
                }
                else
                {
                    long late = now - _nextDeadline;
                    // Skips every whole missed period. With a 100-tick period and a wake-up 250
                    // ticks late, frames is 3 and the deadline moves 300 ticks, to 50 ticks in the
                    // future.
                    long frames = 1 + (late / _desiredFrameTicks);
                    _nextDeadline += frames * _desiredFrameTicks;
                }
            }
            // Re-base drift clock every hour to eliminate long-run accumulation
            if (_nextDeadline - _startTimestamp > 3600 * TicksPerSecond)
            {
                _startTimestamp = now;
                _nextDeadline = now + _desiredFrameTicks;
            }
        }

        /// <summary>Abort immediately, useful for second thread if we want to cancel execution</summary>
        public void Abort() { _abort = true; }

        /// <summary>
        /// Keeps 1 ms system timer resolution for the whole process and restores it only at process
        /// exit.
        /// </summary>
        private static class TimerResolution
        {
            private static int _ok = 0;

            [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
            private static extern uint timeBeginPeriod(uint uMilliseconds);
            [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
            private static extern uint timeEndPeriod(uint uMilliseconds);
            static TimerResolution()
            {
                try
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        // timeBeginPeriod returns 0 on success; only a successful request is
                        // undone with timeEndPeriod.
                        if (timeBeginPeriod(1) == 0) { _ok = 1; }
                    }
                }
                catch { }
                AppDomain.CurrentDomain.ProcessExit += (_, __) =>
                {
                    try
                    {
                        if (_ok == 1) { timeEndPeriod(1); }
                    }
                    catch { }
                };
            }
            public static void Ensure() { /* force static init */ }
        }
    }
}
