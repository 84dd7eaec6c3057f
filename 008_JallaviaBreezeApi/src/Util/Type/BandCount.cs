using System;

namespace Jallavia.Breeze.Api.Util.Type
{
    /// <summary>
    /// Number of bands (rows) of a frame.
    /// </summary>
    public class BandCount
    {
        public readonly int Value;

        public BandCount(int value)
        {
            Value = value;
        }

        /// <summary>
        /// Band names that are the band indices, "0" to Value - 1.
        /// </summary>
        public BandNames IndexBands => BandNames.FromIndex(Value);

        public RgbBands RgbBands(BandNames? bandNames) => Type.RgbBands.FromDefault(this, bandNames);

        /// <summary>
        /// All band indices in order, 0 to Value - 1.
        /// </summary>
        public int[] IndexArray()
        {
            var array = new int[Value];
            for (var i = 0; i < array.Length; i++) array[i] = i;
            return array;
        }

        public override bool Equals(Object? obj) => obj is BandCount bandCount && bandCount.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override String ToString() => Value.ToString();
    }
}
