/*
 * Converts between 2-D numeric arrays and a compact text form, "[rows,cols]" followed by all
 * values in row order separated by commas, and also joins property paths with "/". The writers
 * take the column count from the first row and skip null rows. The parsers walk the text with a
 * small cursor-based reader that reads one number, steps over the single character that ended it,
 * and moves on, so any one-character separator works.
 */
using System;
using System.Text;

namespace Jallavia.Breeze.Api.Util.XmlProperties
{
    public class XmlPropertiesHelper
    {
        public static string Merge(string parent, string name)
        {
            // Example: Merge("a", "b") gives "a/b".
            StringBuilder builder = new StringBuilder();
            builder.Append(parent);
            builder.Append("/");
            builder.Append(name);
            return builder.ToString();
        }

        public static string CreateArrayString(float[][] array)
        {
            StringBuilder buf = new StringBuilder();
            if (array != null)
            {
                buf.Append("[");
                buf.Append(array.Length);
                buf.Append(",");
                // {{1, 2}, {3, 4}} gives "[2,2]1,2,3,4". An empty array gives "[0,0]", and null
                // gives an empty string.
                buf.Append(array.Length == 0 ? 0 : array[0] != null ? array[0].Length : 0);
                buf.Append("]");
                bool first = false;
                for (int i = 0; i < array.Length; ++i)
                {
                    if (array[i] != null)
                    {
                        for (int j = 0; j < array[i].Length; ++j)
                        {
                            if (first)
                                buf.Append(",");
                            buf.Append(array[i][j].ToString(System.Globalization.CultureInfo.InvariantCulture));
                            first = true;
                        }
                    }
                }
            }
            return buf.ToString();
        }
        
        public static string CreateArrayString(int[][] array)
        {
            StringBuilder buf = new StringBuilder();
            // Unlike the float writer, an empty array here gives an empty string instead of
            // "[0,0]".
            if (array != null && array.Length > 0)
            {
                buf.Append("[");
                buf.Append(array.Length);
                buf.Append(",");
                buf.Append(array.Length == 0 ? 0 : array[0] != null ? array[0].Length : 0);
                buf.Append("]");
                bool first = false;
                for (int i = 0; i < array.Length; ++i)
                {
                    if (array[i] != null)
                    {
                        for (int j = 0; j < array[i].Length; ++j)
                        {
                            if (first)
                                buf.Append(",");
                            buf.Append(array[i][j]);
                            first = true;
                        }
                    }
                }
            }
            return buf.ToString();
        }

        public static float[][]? ParseFloatArray(string strvalue)
        {
            float[][]? array = null;
            // An empty string yields null instead of an array.
            if (strvalue.Length > 0)
            {
                // The reader starts after the opening "[". For "[1,2]1.5,3" it returns 1 and 2,
                // stepping past ',' and ']', and then reads the values 1.5 and 3.
                ValueParser parser = new ValueParser(strvalue, 1);
                int rows = parser.nextInt();
                int cols = parser.nextInt();
                array = new float[rows][];
                for (int i = 0; i < rows; ++i)
                {
                    array[i] = new float[cols];
                    for (int j = 0; j < cols; ++j)
                        array[i][j] = parser.nextFloat();
                }
            }
            return array;
        }

        public static int[][]? ParseIntArray(string strvalue)
        {
            int[][]? array = null;
            if (strvalue.Length > 0)
            {
                ValueParser parser = new ValueParser(strvalue, 1);
                int rows = parser.nextInt();
                int cols = parser.nextInt();
                array = new int[rows][];
                for (int i = 0; i < rows; ++i)
                {
                    array[i] = new int[cols];
                    for (int j = 0; j < cols; ++j)
                        array[i][j] = parser.nextInt();
                }
            }
            return array;
        }
        
        private class ValueParser
        {
            private readonly string strvalue;
            private int pos;

            /// <summary>
            /// Shared by all parsers and filled on the first construction. Entry k holds 10^-(k-1),
            /// so the index to use is the number of fraction digits plus one.
            /// </summary>
            private static float[] decimalTable;

            public ValueParser(string strvalue, int pos)
            {
                this.strvalue = strvalue;
                this.pos = pos;
                if (decimalTable == null)
                {
                    decimalTable = new float[50];
                    for (int i = 0; i < decimalTable.Length; ++i)
                        decimalTable[i] = 1.0f / MathF.Pow(10.0f, (float)(i - 1));
                }
            }

            public float nextFloat()
            {
                bool neg = false;
                if (strvalue[pos] == '-')
                {
                    neg = true;
                    pos++;
                }
                float retVal = nextIntLocal();
                // This looks at the character just stepped over: if it was '.', fraction digits
                // follow. For "1.05," the fraction 5 spans 3 positions, so 5 * decimalTable[3] =
                // 0.05 and the value is 1.05; counting positions keeps leading zeros.
                if (pos < strvalue.Length && strvalue[pos - 1] == '.')
                {
                    int tmp = pos;
                    int val = nextIntLocal();
                    retVal += val * decimalTable[pos - tmp];
                }
                // Only an uppercase 'E' after the mantissa is read as an exponent marker. An
                // optional '+' is skipped and nextInt handles a minus sign, so "1.5E-3" gives
                // 0.0015.
                if (pos - 1 < strvalue.Length && strvalue[pos - 1] == 'E')
                {
                    if (pos < strvalue.Length && strvalue[pos] == '+')
                        pos++;
                    int exp = nextInt();
                    retVal = retVal * MathF.Pow(10f, exp);
                }

                return neg ? -retVal : retVal;
            }

            public int nextInt()
            {
                if (strvalue[pos] == '-')
                {
                    pos++;
                    return nextIntLocal() * -1;
                }
                return nextIntLocal();
            }

            private int nextIntLocal()
            {
                int ret = 0;
                for (; pos < strvalue.Length; pos++)
                {
                    char c = strvalue[pos];
                    if (c is < '0' or > '9')
                        break;
                    ret = (ret * 10) + c - 48;
                }
                // Steps over the non-digit that stopped the loop, so the next read starts on the
                // following number. At the end of the string, pos ends up one past the length.
                pos++;
                return ret;
            }
        }
    }
}
