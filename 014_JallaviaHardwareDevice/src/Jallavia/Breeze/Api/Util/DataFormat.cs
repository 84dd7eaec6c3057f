/*
 * Converts numbers to and from text using the invariant culture. Parsing accepts a comma as the
 * decimal mark by rewriting it to a dot. Formatting picks a custom pattern from the value's power
 * of ten, so about nDigits digits are shown. ToString(double) formats through Exp10 and
 * CreatePattern, and ToPercent and FormatTemperature reuse it. ToNumber is the parser behind
 * IsNumber and ToNumberInt.
 */
namespace Jallavia.Breeze.Api.Util
{
    using System;
    using System.Globalization;
    using System.Text;

    public static class DataFormat
    {
        public static string ConvertDelimiters(string text)
        {
            return text.Replace(",", ".");
        }

        public static string[] ToString(double[] values, int nDigits = 6)
        {
            // A null array gives a single "N/A" entry rather than an empty array.
            if (values == null)
            {
                return ["N/A"];
            }

            string[] arr = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                arr[i] = ToString(values[i], nDigits);
            }

            return arr;
        }

        public static string ToString(double val, int nDigits = 6)
        {
            if (double.IsInfinity(val))
            {
                return "Inf";
            }
            else if (double.IsNaN(val))
            {
                return "NaN";
            }
            else if (Math.Abs(val) < 0.00001)
            {
                return "0";
            }
            else if (nDigits < 0)
            {
                return val.ToString(CultureInfo.InvariantCulture); // Output as is
            }

            double valAbs = Math.Abs(val);
            // Values of at least 1 count powers of ten upward, and smaller ones count downward
            // from 0.1, so 123.4 gives 3 and 0.05 gives -1.
            bool up = (int)valAbs != 0;
            int exp = Exp10(valAbs, up);
            string pattern = CreatePattern(exp, nDigits);
            return val.ToString(pattern, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// For p of 0 or less the pattern is "0." followed by nDigits-1 optional digits. Otherwise
        /// '#' marks fill nDigits-1 slots and the point goes in once p integer places are used, so
        /// p 3 and nDigits 6 give "0##.###" and 123.456789 prints as "123.457". When p is at least
        /// nDigits no point is added and the value is rounded to an integer.
        /// </summary>
        private static string CreatePattern(int p, int nDigits)
        {
            StringBuilder sb = new(nDigits);
            if (p <= 0)
            {
                sb.Append("0.");
                for (int i = 0; i < nDigits - 1; i++)
                {
                    sb.Append('#');
                }
            }
            else
            {
                sb.Append('0');
                for (int i = 1; i < nDigits; i++)
                {
                    if (p == 1)
                    {
                        sb.Append('.');
                    }

                    sb.Append('#');
                    p--;
                }
            }

            return sb.ToString();
        }

        private static int Exp10(double value, bool up)
        {
            int res = 0;
            double d = 1;
            if (up)
            {
                while (d < value)
                {
                    d *= 10;
                    res++;
                }
            }
            else
            {
                d /= 10;
                while (d > value)
                {
                    d /= 10;
                    res--;
                }
            }

            return res;
        }

        public static string InitialLetter(this string str)
        {
            // Needs at least one character, since str[0] throws on an empty string.
            return char.ToUpper(str[0]) + str.Substring(1);
        }

        public static bool IsNumber(string text)
        {
            return !double.IsNaN(ToNumber(text));
        }

        public static int ToNumberInt(this string text)
        {
            // Text that does not parse gives 0, and numbers are truncated toward zero, so "-2,7"
            // gives -2.
            double value = ToNumber(text);
            if (double.IsNaN(value))
            {
                return 0;
            }
            else
            {
                return (int)value;
            }
        }

        public static float ToNumberFloat(this string text)
        {
            if (text is null) return float.NaN;

            if (float.TryParse(ConvertDelimiters(text), NumberStyles.Any, CultureInfo.InvariantCulture, out float value))
            {
                return value;
            }
            else
            {
                return float.NaN;
            }
        }

        public static double ToNumber(this string text)
        {
            if (text is null) return double.NaN;

            // NumberStyles.Any allows signs, exponents and separators. Because every comma has
            // already become a dot, "1,000.5" turns into "1.000.5", fails to parse and gives NaN.
            if (double.TryParse(ConvertDelimiters(text), NumberStyles.Any, CultureInfo.InvariantCulture, out double value))
            {
                return value;
            }
            else
            {
                return double.NaN;
            }
        }

        public static string ToPercent(double val, bool addUnit = true)
        {
            // Four digits are kept, so 0.1234 becomes "12.34%".
            string str = ToString(val * 100, 4);
            if (addUnit)
            {
                return str + "%";
            }
            else
            {
                return str;
            }
        }

        public static string FormatTemperature(double celsius)
        {
            // Negative Celsius is shown in kelvins instead, so -10 prints as "263.15K".
            if (celsius < 0.0)
            {
                const double absoluteZeroCelsius = -273.15;
                return $"{ToString(celsius - absoluteZeroCelsius)}K";
            }

            return $"{ToString(celsius)}\u00b0C";
        }
    }
}
