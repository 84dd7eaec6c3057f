using System;

namespace Jallavia.Breeze.Api.Util.Type
{
    /// <summary>
    /// Number of pixels across one line (the spatial size of a frame).
    /// </summary>
    public class LineWidth
    {
        public readonly int Value;

        public LineWidth(int value)
        {
            Value = value;
        }

        public override bool Equals(Object? obj) => obj is LineWidth lineWidth && lineWidth.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override String ToString() => Value.ToString();
    }
}
