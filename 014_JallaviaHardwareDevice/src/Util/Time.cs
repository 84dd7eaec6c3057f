/*
 * Represents a duration as whole milliseconds. The subclasses convert from seconds, minutes, hours
 * or days when constructed and differ only in the units their ToString prints. Add, Multiplied and
 * Max always return MilliSeconds. Equality compares only Ms, so Seconds(1) equals
 * MilliSeconds(1000). Compact gives a short label with mixed units.
 */
using System;

namespace Jallavia.Hardware.Device.Util
{
    /// <summary> Simple time class that wraps MS that makes things much easier to see, compare and work with  </summary>
    public abstract class Time
    {
        public static readonly Seconds Second = new(1);
        public static readonly Seconds FiveSeconds = new(5);
        public static readonly Seconds TenSeconds = new(10);
        public static readonly Seconds FifteenSeconds = new(15);
        public static readonly Seconds ThirtySeconds = new(30);

        /// <summary>
        /// int.MaxValue ms is about 24.8 days, so the value still fits an int millisecond cast.
        /// </summary>
        public static readonly Time Forever = new MilliSeconds(int.MaxValue);
        public static Time None = new MilliSeconds(0);

        public readonly long Ms;

        protected Time(long ms) { Ms = ms; }


        public float Sec => Ms / 1000f;
        public float ToMinutes() => Sec / 60f;
        public float ToHours() => ToMinutes() / 60f;
        public float ToDays() => ToHours() / 24f;
        public long Ticks => Ms * TimeSpan.TicksPerMillisecond;

        /// <summary>
        /// Turns a period into a rate: 40 ms gives 25. A zero or negative Ms is clamped to 1,
        /// giving 1000.
        /// </summary>
        public float ToFps() => 1000f / Math.Max(Ms, 1);
        public TimeSpan TimeSpan => TimeSpan.FromMilliseconds(Ms);

        public bool IsZero() => Ms == 0;

        /// <summary>
        /// Picks the largest unit under its limit and adds the next smaller unit only when that
        /// part is non-zero. Examples: 250 gives "250ms", 1234 gives "1s:234ms", 7500 gives "7s",
        /// 90000 gives "1m:30s", 3600000 gives "1h", and 90000000 gives "1d:1h".
        /// </summary>
        public string Compact()
        {
            // Special case for milliseconds
            if (Ms < 1000)
            {
                return $"{Ms}ms";
            }
            // Seconds display
            if (Sec < 60)
            {
                if (Sec < 5)
                {
                    // For short times, include milliseconds if there are any
                    int ms = (int)(Ms % 1000);
                    if (ms > 0)
                    {
                        // Milliseconds are padded to three digits, so 1005 ms gives "1s:005ms".
                        return $"{(int)Sec}s:{ms:D3}ms";
                    }
                }
                return $"{(int)Sec}s";
            }
            // Minutes display
            if (ToMinutes() < 60)
            {
                int seconds = (int)(Sec % 60);
                if (seconds > 0)
                {
                    return $"{(int)ToMinutes()}m:{seconds:D2}s";
                }
                return $"{(int)ToMinutes()}m";
            }
            // Hours display
            if (ToHours() < 24)
            {
                int minutes = (int)(ToMinutes() % 60);
                if (minutes > 0)
                {
                    return $"{(int)ToHours()}h:{minutes:D2}m";
                }
                return $"{(int)ToHours()}h";
            }
            // Days display
            int days = (int)ToDays();
            int hours = (int)(ToHours() % 24);
            if (hours > 0)
            {
                // Hours are not zero-padded here, unlike the smaller units: "2d:3h".
                return $"{days}d:{hours}h";
            }
            return $"{days}d";
        }

        public Time Add(Time time) { return new MilliSeconds(time.Ms + Ms); }
        /// <summary>
        /// The product is truncated toward zero: 333 ms times 0.5 gives 166 ms.
        /// </summary>
        public Time Multiplied(double factor) { return new MilliSeconds((long)(factor * Ms)); }

        public override bool Equals(object obj) { return obj is Time t && Ms == t.Ms; }
        public static Time Max(Time time1, Time time2) { return new MilliSeconds(Math.Max(time1.Ms, time2.Ms)); }
        public override int GetHashCode() { return Ms.GetHashCode(); }

        public class MilliSeconds : Time
        {
            public MilliSeconds(long ms) : base(ms) { }
            public override string ToString() { return $"{Ms} ms"; }
        }

        public class Seconds : Time
        {
            public const double MsInSecond = 1000;
            /// <summary>
            /// Fractions of a millisecond are truncated: Seconds(0.0015) holds 1 ms.
            /// </summary>
            public Seconds(double seconds) : base((long)(seconds * MsInSecond)) { }
            /// <summary>
            /// Prints two decimals using the current culture, so 1500 ms shows as "1.50 s" where
            /// the decimal separator is a dot.
            /// </summary>
            public override string ToString() { return $"{Ms / MsInSecond:F2} s"; }
        }

        public class Minutes : Time
        {
            public const double MsInMinute = Seconds.MsInSecond * 60;
            public Minutes(double minutes) : base((long)(minutes * MsInMinute)) { }
            public override string ToString() { return $"{Ms / MsInMinute:F2} min"; }
        }
        public class Hours : Time
        {
            public const double MsInHour = Minutes.MsInMinute * 60;
            public Hours(double hours) : base((long)(hours * MsInHour)) { }
            public override string ToString() { return $"{Ms / MsInHour:F2} hours"; }
        }

        public class Days : Time
        {
            public const double MsInDays = Hours.MsInHour * 24;
            public Days(double days) : base((long)(days * MsInDays)) { }
            public override string ToString() { return $"{Ms / MsInDays:F2} days"; }
        }
    }
}
