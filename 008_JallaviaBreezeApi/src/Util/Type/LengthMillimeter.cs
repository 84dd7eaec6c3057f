using System;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util.Type
{
    /// <summary>
    /// A length in millimetres.
    /// </summary>
    public class LengthMillimeter
    {
        public readonly float Value;

        public LengthMillimeter(float value)
        {
            Value = value;
        }

        /// <summary>
        /// Time to cover this length at the speed (mm/s), e.g. 50 mm at 10 mm/s gives 5 s; without
        /// a positive speed it never ends.
        /// </summary>
        public Time TimeToTravel(Speed speed) =>
            speed.Value > 0 ? new Time.MilliSeconds((long)(Value / speed.Value * 1000)) : Time.Forever;

        public override bool Equals(Object? obj) => obj is LengthMillimeter length && length.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override String ToString() => RtDataFormat.ToString(Value) + " mm";
    }
}
