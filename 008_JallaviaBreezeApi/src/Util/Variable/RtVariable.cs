/*
 * Colours one property: each pixel reads the matrix row chosen by index and maps that value
 * linearly between the property's min and max into the colour table. The UpdateMinMax override
 * replaces the base logic entirely and is also what the base constructor's call reaches, so this
 * type keeps its limits in its own min and invAbs fields.
 */
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Raw;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.Util.Variable
{
    public class RtVariable : RtBasicVariable
    {
        private readonly PropertyFactor _factor;
        protected readonly int index;
        protected float invAbs;
        protected float min;
        
        public RtVariable(RtModuleHolder holder, PropertyFactor factor, int index = 0) : this(holder, factor, factor.Name, index, factor.Min, factor.Max)
        {
        }
        
        public RtVariable(RtModuleHolder holder, PropertyFactor factor, string name, int index, float min, float max) : base(holder, name, new[] {min, max})
        {
            _factor = factor;
            this.index = index;
            UpdateMinMax(min, max);
        }

        public override void UpdateMinMax(params float[] minMax)
        {
            min = minMax[0];
            invAbs = InvAbs(min, minMax[1]);
        }

        public override byte[] GetValue(Matrix<float> matrix, int i, byte[][] colorIndex, byte intensity, BlockInfo blockInfo)
        {
            // Example: min 10, max 30 and value 20 give (20 - 10) * 0.05 = 0.5.
            return colorIndex[BreezeColor.ToRGB((matrix[index,i] - min) * invAbs)];
        }

        public override PropertyFactor Factor => _factor;
        public override bool Model => true;
    }
}
