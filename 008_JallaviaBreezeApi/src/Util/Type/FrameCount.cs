using System;

namespace Jallavia.Breeze.Api.Util.Type
{
    /// <summary>
    /// Number of frames (lines). A count of 0 or less means capture without end.
    /// </summary>
    public class FrameCount
    {
        public readonly int Value;

        public FrameCount(int value)
        {
            Value = value;
        }

        public static bool IsContinuously(int frameCount) => frameCount <= 0;

        /// <summary>
        /// Parses a list of frame counts separated by ';' or ',', one per camera, e.g. "100;200".
        /// Null or empty text gives null.
        /// </summary>
        public static int[]? Parse(string? frameCounts)
        {
            if (string.IsNullOrWhiteSpace(frameCounts)) return null;
            var parts = frameCounts.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var result = new int[parts.Length];
            for (var i = 0; i < parts.Length; i++) result[i] = RtDataFormat.ToNumberInt(parts[i]);
            return result;
        }

        public override bool Equals(Object? obj) => obj is FrameCount frameCount && frameCount.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override String ToString() => Value.ToString();
    }
}
