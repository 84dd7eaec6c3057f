/*
 * Holds reference float values with an optional source file path and renders them as a "reference
 * target" header line.
 */
using System.Globalization;
using System.Text;

namespace Jallavia.Hardware.Device.Util
{
    public class RtReferenceTarget
    {
        public RtReferenceTarget(float[] values, string file = null)
        {
            Values = values;
            File = file;
        }

        public float[] Values { get; }
        public string File { get; }

        /// <summary>
        /// Invariant culture keeps a dot decimal separator: {0.5, 1} gives "reference target = {
        /// 0.5, 1 }". An empty array gives braces with two spaces between them.
        /// </summary>
        public string ToEnviHdrString()
        {
            StringBuilder sb = new();
            sb.Append("reference target = { ");
            for (int i = 0; i < Values.Length; i++)
            {
                sb.Append(Values[i].ToString(CultureInfo.InvariantCulture));
                if (i < Values.Length - 1) { sb.Append(", "); }
            }
            sb.Append(" }");
            return sb.ToString();
        }
        /// <summary>
        /// A null array yields a null result instead of an empty target. File is left null.
        /// </summary>
        public static RtReferenceTarget FromHdr(float[] values)
        {
            if (values != null)
            {
                return new RtReferenceTarget(values);
            }
            return null;
        }

        /// <summary>
        /// Fills the requested number of slots with one value: ForTest(3) gives {1, 1, 1}.
        /// </summary>
        public static RtReferenceTarget ForTest(int numberOfValues, float value = 1)
        {
            var values = new float[numberOfValues];
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = value;
            }
            return new RtReferenceTarget(values);
        }
    }
}
