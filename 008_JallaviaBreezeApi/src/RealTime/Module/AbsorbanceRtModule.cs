/*
 * Turns reflectance values into absorbance, -log10 of the value, by table lookup instead of
 * computing a logarithm per element. One static ReflectanceToAbsorbance, shared by every module
 * instance, holds the table. Apply rebuilds the table first if CleanUp has dropped it, then scales
 * the matrix and replaces each element with its table entry.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class AbsorbanceRtModule : IRtModule
    {
        public void Apply(FloatMatrix xMatrix, int block)
        {
            if (refToAbs.Mlog10Table == null)
                refToAbs.Mlog10Table = new ReflectanceToAbsorbance().Mlog10Table;
            refToAbs.Apply(xMatrix, block);
        }

        public override string ToString()
        {
            return "Absorbance";
        }

        public void CleanUp()
        {
            // The table is shared through a static instance. After CleanUp, the next Apply on any
            // module rebuilds the table.
            refToAbs.Mlog10Table = null;
        }

        public class ReflectanceToAbsorbance
        {
            public static readonly int Resolution = 1000000;

            public float[] Mlog10Table;
            /// <summary>
            /// Multiplying a natural logarithm by this factor gives a base-10 logarithm.
            /// </summary>
            private readonly double _toLog10 = 1 / Math.Log(10d);

            public ReflectanceToAbsorbance()
            {
                // The table spans reflectance 0 to 10 in steps of 1/Resolution: entry i holds
                // -log10(i / 10,000,000 * 10) = -log10(i / Resolution), so reflectance 0.5 maps to
                // index 500,000 and an entry of about 0.301.
                int resolution = Resolution * 10;
                Mlog10Table = new float[resolution + 1];
                double resolutionD = resolution;
                for (int i = 0; i < Mlog10Table.Length; i++)
                {
                    Mlog10Table[i] = (float)(-Math.Log(i / resolutionD * 10f) * _toLog10);
                }

                // Entry 0 would be -log(0), which is positive infinity; it is set to 0 so that
                // zero reflectance yields absorbance 0.
                Mlog10Table[0] = 0f;
            }

            public unsafe void Apply(FloatMatrix xMatrix, int block)
            {
                // Scales the data in place, so the input values are overwritten with absorbance.
                // Values a table step or more below 0, NaN, or at 10 and above fall outside the
                // table and throw.
                xMatrix.Matrix.Multiply(Resolution, xMatrix.Matrix);
                var xLength = xMatrix.Length;
                var tableLength = Mlog10Table.Length;

                fixed (float* p = &(xMatrix.Data[0]), logT = &(Mlog10Table[0]))
                {
                    var t = p;
                    for (int i = 0; i < xLength; i++)
                    {
                        var v = *t;
                        // The cast below truncates toward zero, so a scaled value between -1 and
                        // 0, such as -0.4, lands on entry 0 and gives 0; a scaled 2.7 reads entry
                        // 2.
                        if (!(v > -1f && v < tableLength))
                            throw new IndexOutOfRangeException();
                        *t = logT[(int)v];
                        t++;
                    }
                }
            }

            /// <summary>
            /// Looks up a single value with no range check of its own, truncating the product, so
            /// 0.5 reads entry 500,000; a value at -1/Resolution or below, or at 10 or above,
            /// indexes outside the array and the runtime throws.
            /// </summary>
            public float Mlog10(float reflectance)
            {
                return Mlog10Table[(int)(reflectance * Resolution)];
            }
        }


        /// <summary>
        /// Built once at type initialization; its table holds 10,000,001 floats, about 40 MB, for
        /// all modules.
        /// </summary>
        private static readonly ReflectanceToAbsorbance refToAbs = new ReflectanceToAbsorbance();
    }
}
