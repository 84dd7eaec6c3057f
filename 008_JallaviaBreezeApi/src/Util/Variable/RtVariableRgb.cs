/*
 * Shows a property whose first-row value holds a packed colour, unpacking it into red, green and
 * blue bytes. The 0..255 base range marks every channel as raw RGB and turns saturation checking
 * off.
 */
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Raw;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.Util.Variable
{
    public class RtVariableRgb : RtBasicVariable
    {
        private readonly PropertyFactor _factor;
        private readonly byte[] rgb = new byte[3];
        
        public RtVariableRgb(RtModuleHolder holder, PropertyFactor factor) : base(holder, factor.Name, new [] { 0.0f, 255.0f })
        {
            _factor = factor;
        }

        public override byte[]? GetValue(Matrix<float> matrix, int i, byte[][] colorIndex, byte intensity, BlockInfo blockInfo)
        {
            var (r, g, b) = BreezeColor.UnpackBytes((int) matrix[0, i]);
            rgb[0] = r;
            rgb[1] = g;
            rgb[2] = b;
            
            // Returns the same buffer on every call, so each result must be used before the next
            // call overwrites it.
            return rgb;
        }

        public override PropertyFactor Factor => _factor;
        public override bool Model => true;
    }
}
