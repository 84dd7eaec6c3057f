/*
 * Colours pixels by sensor saturation for the block being drawn. In band-percent mode, a pixel is
 * coloured by the share of its bands that saturated, or drawn grey at the given intensity if none
 * did. Otherwise, a saturated pixel is drawn white, and an unsaturated one gets a colour from a
 * saturation value computed with the block's inverse and minimum matrices.
 */
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Variable;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.Util.Variable
{
    public class RtSaturationVariable : RtBasicVariable
    {
        private static readonly byte[] SaturationColor  = new byte[]{255, 255, 255};
        /// <summary>
        /// Prebuilt grey triplets, one per intensity 0..255, so band-percent mode allocates nothing
        /// per pixel.
        /// </summary>
        private readonly byte[][] intensityArray = new byte[256][];
        
        private readonly float _maxPixelValue;
        private readonly bool _bandPercent;
        
        private readonly RtFrame _reMatrixInversed;
        private readonly RtFrame _minMatrix;
        
        private readonly PropertyFactor _factor;
        
        public RtSaturationVariable(RtModuleHolder holder, MaxSignal maxSignal, RtFrame reMatrixInversed, RtFrame minMatrix, string name, bool bandPercent = false) : base(holder, name, new [] { 0.0f, 1.0f })
        {
            _maxPixelValue = maxSignal.MaxPixelValue;
            _bandPercent = bandPercent;
            
            _reMatrixInversed = reMatrixInversed;
            _minMatrix = minMatrix;
            
            _factor = new PropertyFactor(name, null, "%");
            for (int i = 0; i < intensityArray.Length; ++i)
                intensityArray[i] = new[] {(byte) i, (byte) i, (byte) i};
        }

        public override byte[]? GetValue(Matrix<float> matrix, int i, byte[][] colorIndex, byte intensity, BlockInfo blockInfo)
        {
            int saturation = blockInfo.Saturated[i];
            if (_bandPercent)
            {
                if (saturation > 0)
                {
                    // The saturated count is divided by the matrix row count: 3 of 12 rows gives
                    // 0.25 before conversion to a colour index.
                    return colorIndex[BreezeColor.ToRGB((float) saturation / matrix.RowCount)];
                }
                return intensityArray[intensity];
            }
            if(saturation > 0)
                return SaturationColor;
            // Both matrices are fetched for the current block, so blockInfo.Block must be set on
            // this path.
            Matrix<float>? biasMatrix = _minMatrix.GetFloatMatrix((BlockIndex) blockInfo.Block!)!.Matrix;
            float sc = RtSaturationModuleHolder.CalculateSaturation(_reMatrixInversed.GetFloatMatrix((BlockIndex)blockInfo.Block!)!.Matrix, matrix, biasMatrix, i, _maxPixelValue).Item1;
            return colorIndex[BreezeColor.ToRGB(sc)];
        }

        public override PropertyFactor Factor => _factor;

        public override bool Model => true;

        /// <summary>
        /// Returns only the factor name, without the ids the base class appends.
        /// </summary>
        public override string NameAndId => Factor.Name;
    }
}
