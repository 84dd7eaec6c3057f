/*
 * Colours classification results: each pixel's value in the first matrix row is taken as a
 * category index and looked up in a colour table built from the factor's class types, with a
 * separate table for each intensity level. An index outside the table gives a four-byte all-zero
 * colour.
 */
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Worker;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.Util.Variable
{
    public class RtCategoryVariable : RtBasicVariable
    {
        private readonly double offset;
        private readonly byte[][][] classColorIndex;
        
        private readonly CategoryFactor _factor;
        private readonly bool useblending = true;
        private readonly byte[] noColor = new byte[4]; 
        
        public RtCategoryVariable(RtModuleHolder holder, CategoryFactor factor) : base(holder, factor.Name, new [] { 0.0f, 1.0f })
        {
            _factor = factor;
            // The table is indexed as [intensity][category] and yields the colour bytes for that
            // pair.
            classColorIndex = factor.CreateClassColorIndexFromClassTypes(useblending, offset);
        }

        public override byte[]? GetValue(Matrix<float> matrix, int i, byte[][] colorIndex, byte intensity, BlockInfo blockInfo)
        {
            // The category index is truncated from the float. Negative values fail the bounds
            // check and get no colour.
            short categoryIndex = (short) matrix[0, i];
            if (categoryIndex >= 0 && categoryIndex < classColorIndex[intensity].Length)
                return classColorIndex[intensity][categoryIndex];
            return noColor;
        }

        public override CategoryFactor Factor => _factor;

        public override bool Model => true;
    }
}
