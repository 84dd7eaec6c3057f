/*
 * Wraps a field-of-view width as an immutable value that is compared by exact float equality and
 * printed through RtDataFormat.
 */
using System;

namespace Jallavia.Breeze.Api.Util.Type
{
    /// <summary>
    /// Width of the imaged line in millimetres.
    /// </summary>
    public class FieldOfView
    {
        public readonly float Value;

        public FieldOfView(float value)
        {
            Value = value;
        }

        /// <summary>
        /// Equality is exact, so widths that differ only in the last float bit are unequal.
        /// </summary>
        public override bool Equals(Object? obj) => obj is FieldOfView fieldOfView && fieldOfView.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override String ToString() => RtDataFormat.ToString(Value);
    }
}
