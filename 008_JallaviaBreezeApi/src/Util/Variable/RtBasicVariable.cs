/*
 * Turns float values into colour bytes for display, keeping minimum and maximum limits for up to
 * three channels together with their reciprocal ranges. UpdateMinMax sets those limits and
 * precomputes the reciprocals. GetValue(float, int) then normalises a value into 0..1 for
 * BreezeColor.ToRGB, either linearly or on a square-root scale. When the first range given is
 * empty, the limits instead grow with every value seen. The matrix overload of GetValue, Factor
 * and Model are defaults for subclasses to replace.
 */
using System;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Raw;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.Util.Variable
{
    public class RtBasicVariable
    {
        private readonly float[] minArray = new float[3];
        private readonly float[] maxArray = new float[3];

        private readonly float[] invAbsArray = new float[3];
        private readonly float[] invAbsArraySquare = new float[3];

        private readonly bool[] isRgb = new bool[3];

        private readonly string name;

        public RtModuleHolder Holder;
        public bool CheckSaturation;

        private bool dynamic;
        public bool Square;

        public RtBasicVariable(RtModuleHolder holder, string name, float[] minMax, bool checkSaturation = false)
        {
            Holder = holder;
            this.name = name;
            CheckSaturation = checkSaturation;
            UpdateMinMax(minMax);
        }

        /// <summary>
        /// Returns 1/range, or 1/sqrt(range) for the square-root scale. An empty or inverted range
        /// gives 0, so the normalised result collapses to 0 instead of dividing by zero.
        /// </summary>
        protected static float InvAbs(float min, float max, bool square = false)
        {
            float abs = max - min;
            if (abs > 0)
            {
                if (square)
                    return 1.0f / MathF.Sqrt(abs);
                return 1.0f / abs;
            }
            return 0;
        }

        public virtual void UpdateMinMax(params float[] minMax)
        {
            float min = minMax[0];
            float max = minMax[1];

            float diff = max - min;
            // Only the first pair decides this: a zero-width starting range makes GetValue widen
            // the limits from the data.
            dynamic = diff == 0;

            // Two values apply to all three channels. Otherwise the array is read as (min, max)
            // pairs, one per channel, and channels without a pair keep their earlier limits.
            if (minMax.Length == 2)
            {
                Array.Fill(minArray, min);
                Array.Fill(maxArray, max);
            }
            else
            {
                int j = 0;
                for (int i = 0; i < minMax.Length; i += 2)
                {
                    minArray[j] = minMax[i];
                    maxArray[j] = minMax[(i + 1)];
                    ++j;
                }
            }

            for (int i = 0; i < invAbsArray.Length; ++i)
            {
                invAbsArray[i] = InvAbs(minArray[i], maxArray[i]);
                invAbsArraySquare[i] = InvAbs(minArray[i], maxArray[i], true);
                // A channel whose range is exactly 0..255 holds raw byte values: GetValue passes
                // them through unchanged, and saturation checking is switched off.
                isRgb[i] = minArray[i] == 0 && maxArray[i] == 255;
                if (isRgb[i])
                    CheckSaturation = false;
            }
        }

        public RtFrame GetResultFrame(RtFrameStack frameStack)
        {
            return Holder.GetResultFrame(frameStack);
        }

        public byte GetValue(float value, int i)
        {
            // Example: limits 0..0 and value 10 raise the maximum to 10, so invAbs becomes 0.1 and
            // the value maps to 1.0.
            if (dynamic)
            {
                if (value < minArray[i])
                {
                    minArray[i] = value;
                    invAbsArray[i] = InvAbs(minArray[i], maxArray[i]);
                    invAbsArraySquare[i] = InvAbs(minArray[i], maxArray[i], true);
                }
                if (value > maxArray[i])
                {
                    maxArray[i] = value;
                    invAbsArray[i] = InvAbs(minArray[i], maxArray[i]);
                    invAbsArraySquare[i] = InvAbs(minArray[i], maxArray[i], true);
                }
            }

            if (isRgb[i])
                return (byte)value;

            // The square-root scale still maps the maximum to 1: with limits 0..100, value 25
            // gives sqrt(25) * 1/10 = 0.5, against 0.25 on the linear scale.
            if (Square)
                return BreezeColor.ToRGB(MathF.Sqrt(value - minArray[i]) * invAbsArraySquare[i]);

            return BreezeColor.ToRGB((value - minArray[i]) * invAbsArray[i]);
        }

        public virtual byte[]? GetValue(Matrix<float> matrix, int i, byte[][] colorIndex, byte intensity, BlockInfo blockInfo)
        {
            return null;
        }

        public virtual bool Model => false;

        public override string ToString()
        {
            return name;
        }

        public Entry.Analyses.Analyse Analyse => Holder.Analyse;

        public virtual Factor? Factor => null;

        /// <summary>
        /// Joins the name with the factor's Uid and then the analysis Uid, each after a colon,
        /// leaving out any that is null.
        /// </summary>
        public virtual string? NameAndId
        {
            get
            {
                var sb = name;
                if(Factor!=null)
                    sb += ":" + Factor.Uid;
                string uid = Holder?.Analyse?.Uid;
                if(uid != null)
                    sb += ":" + uid;
                return sb;
            }
        }
    }
}
