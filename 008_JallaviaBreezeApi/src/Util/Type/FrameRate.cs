/*
 * Wraps a frame rate as an immutable float value compared by exact equality.
 */
using System;

namespace Jallavia.Breeze.Api.Util.Type
{
    /// <summary>
    /// Frames per second.
    /// </summary>
    public class FrameRate
    {
        public readonly float Value;

        public FrameRate(float value)
        {
            Value = value;
        }

        public override bool Equals(Object? obj) => obj is FrameRate frameRate && frameRate.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Puts a space and the unit after the number as RtDataFormat formats it.
        /// </summary>
        public override String ToString() => RtDataFormat.ToString(Value) + " Hz";
    }
}
