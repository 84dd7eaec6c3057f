/*
 * Maps integer indices to colors and converts colors to and from text. GenerateColor takes its
 * first colors from a fixed twelve-entry scheme and later ones through two 900-entry lookup
 * tables. GetColorFromString reads hex, rgba() and named forms, GetStringFromColor writes
 * lowercase #rrggbb, and CleanColorString chains the two. BlendDark scales a channel toward black.
 */
using SkiaSharp;
using System;
using System.Globalization;

namespace Jallavia.Breeze.Api.Util
{
    public class RtPerfectSpread
    {
        /// <summary>
        /// Name-to-color pairs that GetColorFromString searches in order.
        /// </summary>
        private static readonly object[][] Colormap =
        {
            new object[] {"red", SKColors.Red},
            new object[] {"green", SKColors.Lime},
            new object[] {"blue", SKColors.Blue},
            new object[] {"yellow", SKColors.Yellow},
            new object[] {"orange", SKColors.Orange},
            new object[] {"white", SKColors.White},
            new object[] {"black", SKColors.Black},
            new object[] {"cyan", SKColors.Cyan},
            new object[] {"darkgray", SKColors.DarkGray},
            new object[] {"gray", SKColors.Gray},
            new object[] {"lightgray", SKColors.LightGray},
            new object[] {"magenta", SKColors.Magenta},
            new object[] {"pink", SKColors.Pink},
            new object[] {"brown", new SKColor(165, 42, 42)},
            new object[] {"purple", new SKColor(255, 0, 255)},
            new object[] {"none", new SKColor(255, 255, 255, 0)},
            new object[] {"transparent", new SKColor(255, 255, 255, 0)}
        };

        /// <summary>
        /// The first colors GenerateColor hands out, as red, green and blue byte triples.
        /// </summary>
        private static readonly int[][] Colorscheme =
        {
            new[] {237, 32, 36}, new[] {58, 210, 58}, new[] {70, 100, 190}, new[] {246, 247, 109}, new[] {115, 225, 250},
            new[] {207, 75, 207}, new[] {217, 145, 40}, new[] {255, 255, 225}, new[] {128, 128, 128}, new[] {32, 32, 32},
            new[] {0, 255, 153}, new[] {255, 176, 224}
        };

        private const int Maxindx = 900;
        /// <summary>
        /// PerfectIndex maps a wrapped index to a float. That float, truncated and taken modulo
        /// Maxindx, selects a Rainbow row whose three chars are read as red, green and blue bytes.
        /// </summary>
        internal static float[] PerfectIndex = new float[Maxindx];
        internal static char[][] Rainbow = RectangularArrays.ReturnRectangularCharArray(Maxindx, 3);

        /// <summary>
        /// Index 3 returns (246, 247, 109). Index 14 becomes 2 after the 12 scheme entries are
        /// taken off, and reads PerfectIndex[2]. Indices from 912 on wrap around the 900-entry
        /// table. A negative index takes the first branch and throws on the array access.
        /// </summary>
        public static SKColor GenerateColor(int index)
        {
            if (index < Colorscheme.Length)
            {
                return new SKColor((byte)Colorscheme[index][0], (byte)Colorscheme[index][1],
                    (byte)Colorscheme[index][2]);
            }

            index -= Colorscheme.Length;
            index = (int)PerfectIndex[index % Maxindx] % Maxindx;
            return new SKColor((byte)Rainbow[index][0], (byte)Rainbow[index][1], (byte)Rainbow[index][2]);
        }

        public static string GenerateStringColor(int index)
        {
            return GetStringFromColor(GenerateColor(index));
        }

        public static SKColor GetColorFromString(string colorString)
        {
            // An empty string yields default(SKColor) instead of an error.
            if (colorString.Length == 0)
            {
                return default;
            }

            if (colorString[0] == '#')
            {
                // Only the six-digit #rrggbb form is accepted, so #0a0 throws.
                if (colorString.Length != 7)
                {
                    throw new NotSupportedException("Unsupported color format: " + colorString);
                }

                var r = byte.Parse(colorString.Substring(1, 2), NumberStyles.HexNumber);
                var g = byte.Parse(colorString.Substring(3, 2), NumberStyles.HexNumber);
                var b = byte.Parse(colorString.Substring(5, 2), NumberStyles.HexNumber);
                return new SKColor(r, g, b);
            }

            if (colorString.StartsWith("rgba(", StringComparison.Ordinal))
            {
                // Takes the text between 'rgba(' and the last character, assuming that character
                // is ')'. Red, green and blue are parsed as bytes. Alpha is a fraction parsed with
                // en-US rules, multiplied by 255 and truncated, so rgba(255,0,0,0.5) gets alpha
                // 127.
                var segments = StringHelper.Split(colorString.Substring(5, colorString.Length - 1 - 5), ",", true);
                return new SKColor(byte.Parse(segments[0]),
                    byte.Parse(segments[1]),
                    byte.Parse(segments[2]),
                    (byte)(double.Parse(segments[3],
                        CultureInfo.GetCultureInfo("en-US")) * 255));
            }

            foreach (var item in Colormap)
            {
                // The name match ignores case using the current culture; unknown names fall
                // through to the exception.
                if (colorString.Equals(item[0].ToString(), StringComparison.CurrentCultureIgnoreCase))
                {
                    return (SKColor)item[1];
                }
            }

            throw new Exception("Illegal color option: " + colorString);
        }

        /// <summary>
        /// Writes each channel as two lowercase hex digits, padding a single digit with 0, and
        /// drops alpha; (10, 255, 0) becomes #0aff00.
        /// </summary>
        public static string GetStringFromColor(SKColor c)
        {
            var chars = new char[7];
            chars[0] = '#';
            var val = c.Red.ToString("x");
            if (val.Length == 1)
            {
                chars[1] = '0';
                chars[2] = val[0];
            }
            else
            {
                chars[1] = val[0];
                chars[2] = val[1];
            }

            val = c.Green.ToString("x");
            if (val.Length == 1)
            {
                chars[3] = '0';
                chars[4] = val[0];
            }
            else
            {
                chars[3] = val[0];
                chars[4] = val[1];
            }

            val = c.Blue.ToString("x");
            if (val.Length == 1)
            {
                chars[5] = '0';
                chars[6] = val[0];
            }
            else
            {
                chars[5] = val[0];
                chars[6] = val[1];
            }

            return new string(chars);
        }

        /// <summary>
        /// Normalize a colour string to lower case hex form.
        /// #7F603F -> #7f603f
        /// green -> #00ff00
        /// </summary>
        /// <param name="colorString"></param>
        /// <returns></returns>
        public static string CleanColorString(string colorString)
        {
            // Alpha is lost on the way through, so transparent becomes #ffffff and rgba(0,0,0,0.5)
            // becomes #000000.
            var color = GetColorFromString(colorString);
            return GetStringFromColor(color);
        }

        /// <summary>
        /// The channel is scaled by a factor that runs from offset at percent 0 to 1 at percent 1.
        /// Color 200 with percent 0.5 and offset 0.2 gives factor 0.6 and result 120.
        /// </summary>
        public static byte BlendDark(int color, double percent, double offset)
        {
            var cPercent = CalcPercent(percent, offset);
            return (byte)(color * cPercent + (1.0 - cPercent) * 0); //dark
        }

        private static double CalcPercent(double percent, double offset)
        {
            return offset + (1.0000 - offset) * percent;
        }
    }
}
