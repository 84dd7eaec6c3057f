/*
 * Wraps a float resolution, found as field of view per unit of line width, with value equality and
 * formatted text.
 */
using System;

namespace Jallavia.Breeze.Api.Util.Type
{
    public readonly struct Resolution
    {
        private readonly float _value;

        public Resolution(float value)
        {
            _value = value;
        }

        public float Value => _value;

        /// <summary>
        /// For example, a field of view of 300 over a width of 600 gives 0.5.
        /// </summary>
        public Resolution(FieldOfView fov, LineWidth lineWidth) : this(fov.Value / lineWidth.Value)
        {
        }


        public override bool Equals(Object? obj)
        {
            if (obj is Resolution)
            {
                // Two values compare equal only when their difference is below float.Epsilon, the
                // smallest positive float.
                return Math.Abs(((Resolution)obj).Value - Value) < float.Epsilon;
            }

            return false;
        }

        public override int GetHashCode() => _value.GetHashCode();

        public override String ToString() => RtDataFormat.ToString(_value);

        public static bool operator ==(Resolution left, Resolution right)
        {
            return left.Equals(right);
        }
    
        public static bool operator !=(Resolution left, Resolution right)
        {
            return !(left == right);
        }
    }
}
