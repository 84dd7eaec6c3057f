using System;

namespace Jallavia.Breeze.Api.Util.Type
{
    /// <summary>
    /// Largest number of frames a camera's queue may lag behind before it is emptied.
    /// </summary>
    public class MaxLag
    {
        public readonly int Value;

        public MaxLag(int value)
        {
            Value = value;
        }

        public override bool Equals(Object? obj) => obj is MaxLag maxLag && maxLag.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override String ToString() => Value.ToString();
    }
}
