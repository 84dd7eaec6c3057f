using System;

namespace Jallavia.Hardware.Device.Util
{
    /// <summary>
    /// Methods to speed up a quite common operation; an operation is performed at
    /// a desired time interval, and interrupted if its too early.
    /// </summary>
    public class TimeInterval
    {
        private readonly long _intervalMs;
        private long _nextMs;
        public TimeInterval(Time interval, bool allowImminent = false)
        {
            // A zero or negative interval is clamped to 1 ms.
            _intervalMs = interval.Ms <= 0 ? 1 : interval.Ms;
            if (allowImminent)
                _nextMs = Environment.TickCount64;
            else
                _nextMs = Environment.TickCount64 + _intervalMs;
        }

        /// <summary> Tells if the interval has passed since the last successful IsNextInterval() call </summary>
        /// <returns> true if it's time to do what you wanted</returns>
        public bool IsNextInterval()
        {
            var now = Environment.TickCount64;
            if (now >= _nextMs)
            {
                // The next slot is counted from the time of the check, not the scheduled time, so
                // late checks delay every later interval.
                _nextMs = now + _intervalMs;
                return true;
            }
            return false;
        }
    }
}
