using System;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text;

namespace Jallavia.Breeze.Api.Util
{
    /// <summary>
    /// Simple helpers for formatting and parsing numeric values.
    /// </summary>
    public static class RtDataFormat
    {
        /// <summary>
        /// Converts the possible decimal seperator for a value.
        /// Possible inputs: .  and ,
        /// </summary>
        /// <param name="text">The text to convert.</param>
        /// <returns>The text with '.' as decimal seperator.</returns>
        public static string ConvertDelimiters(string text)
        {
            return text.Replace(",", ".");
        }

        /// <summary>
        /// A null array gives a single "N/A" entry rather than null or an empty array.
        /// </summary>
        public static string[] ToString(double[] values, int nDigits = 6)
        {
            if (values == null)
            {
                return new[] { "N/A" };
            }

            var strings = new string[values.Length];
            for (var index = 0; index < values.Length; ++index)
            {
                strings[index] = ToString(values[index], nDigits);
            }

            return strings;
        }

        /// <summary>
        /// Formats a value to a human readable string with all decimals.
        /// '.' is used as decimal separator, no matter what locale the class is running in.
        /// </summary>
        /// <param name="value">Value to format.</param>
        /// <returns>String representation of the value.</returns>
        public static string ToStringAll(double value)
        {
            return ToString(value, -1);
        }

        /// <summary>
        /// Formats a value to a human readable string.
        /// '.' is used as decimal separator, no matter what locale the class is running in.
        /// </summary>
        /// <param name="valIn">Value to format.</param>
        /// <param name="nDigits">How many digits should be included.</param>
        /// <returns>String representation of the value.</returns>
        public static string ToString(double? valIn, int nDigits = 6)
        {
            if (!valIn.HasValue)
            {
                return null;
            }

            var val = valIn.GetValueOrDefault();
            if (double.IsInfinity(val))
            {
                return "Inf";
            }

            if (double.IsNaN(val))
            {
                return "NaN";
            }

            if (nDigits < 0)
			{
                // Include all decimals.
                return val.ToString(CultureInfo.InvariantCulture);
			}

            // Values below 0.00001 in size print as "0" before any pattern is built.
            if (Math.Abs(val) < 0.00001)
            {
                return "0";
            }

            var abs = Math.Abs(val);
            // For values of one or more the search climbs powers of ten; for values below one it
            // descends.
            var up = (int)abs != 0;
            var exp = Exp10(abs, up);
            var format = CreatePattern(exp, nDigits);
            return val.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// For p of at most zero the pattern is "0." followed by nDigits - 1 optional digits;
        /// otherwise the decimal point is placed after p integer positions, so p = 3 with nDigits 6
        /// gives "0##.##".
        /// </summary>
        private static string CreatePattern(int p, int nDigits)
        {
            var sb = new StringBuilder(nDigits);

            if (p <= 0)
            {
                sb.Append("0.");
                for (var i = 0; i < nDigits - 1; ++i)
                {
                    sb.Append('#');
                }
            }
            else
            {
                sb.Append('0');
                var n = 1;
                while (n < nDigits)
                {
                    if (p == 1)
                    {
                        sb.Append('.');
                    }

                    sb.Append('#');
                    ++n;
                    --p;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Counts powers of ten: 150 gives 3 because 1000 is the first power at or above it, and
        /// 0.004 gives -3.
        /// </summary>
        private static int Exp10(double value, bool up)
        {
            var exp = 0;
            var sum = 1.0;

            if (up)
            {
                while (sum < value)
                {
                    sum *= 10;
                    ++exp;
                }
            }
            else
            {
                sum /= 10;
                while (sum > value)
                {
                    sum /= 10;
                    --exp;
                }
            }

            return exp;
        }

        /// <summary>
        /// Set initial letter of string to upper case.
        /// </summary>
        /// <param name="str">The input string.</param>
        /// <returns>Modified string.</returns>
        public static string InitialLetter(string str)
        {
            // An empty string throws on the first character.
            var c = char.ToUpper(str[0]);
            return c + str.Substring(1);
        }

        public static bool IsNumber(string text)
        {
            return !double.IsNaN(ToNumber(text));
        }

        /// <summary>
        /// Text that cannot be parsed returns 0, and the cast truncates towards zero.
        /// </summary>
        public static int ToNumberInt(string text)
        {
            var val = ToNumber(text);
            if (double.IsNaN(val))
            {
                return 0;
            }

            return (int)val;
        }

        public static float ToNumberFloat(string text)
        {
            if (text == null)
            {
                return float.NaN;
            }

            // Both comma and dot are read as the decimal point, so a thousands separator written
            // as a comma becomes a decimal point.
            return float.TryParse(ConvertDelimiters(text),
                       NumberStyles.Any, CultureInfo.InvariantCulture, out var val)
                ? val
                : float.NaN;
        }

        public static double ToNumber(string text)
        {
            if (text == null)
            {
                return double.NaN;
            }

            return double.TryParse(ConvertDelimiters(text), NumberStyles.Any, CultureInfo.InvariantCulture, out var val)
                ? val
                : double.NaN;
        }

        public static string ToPercent(this double val, bool addUnit = true, bool useZero = false)
        {
            // Four digits are kept, so 0.12345 gives "12.35%"; with useZero no decimals, "12%".
            var txt = useZero ? Math.Round(val * 100).ToString(CultureInfo.InvariantCulture) : ToString(val * 100, 4);
            return addUnit ? txt + "%" : txt;
        }

        /// <summary>
        /// Adds one to every element of the array.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe void IncrementArrayByOne(in int[] arr)
        {
            if (Avx2.IsSupported)
            {
                fixed (int* pArr = arr)
                {
                    int vectorSize = Vector256<int>.Count;
                    int alignedLength = arr.Length;
                    int index = 0;
                    var one = Vector256.Create(1);

                    // Whole blocks of eight ints are added with AVX2 and the loop below finishes
                    // the remainder one element at a time.
                    for (; index <= alignedLength - vectorSize; index += vectorSize)
                    {
                        Vector256<int> vec = Avx.LoadVector256(pArr + index);
                        vec = Avx2.Add(vec, one);
                        Avx.Store(pArr + index, vec);
                    }

                    for (; index < alignedLength; index++)
                    {
                        pArr[index]++;
                    }
                }
            }
            else
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr[i]++;
                }
            }
        }
    }
}
