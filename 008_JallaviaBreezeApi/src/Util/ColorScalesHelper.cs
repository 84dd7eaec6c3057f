using Jallavia.Breeze.Api.Entry.Workflows;

namespace Jallavia.Breeze.Api.Util
{
    /// <summary>
    /// Colour scales for showing a value from 0 to 1: a table of 256 RGB entries, indexed by
    /// BreezeColor.ToRGB(value). Known scales: "Jet" (blue-cyan-yellow-red, also for unknown names)
    /// and "Gray".
    /// </summary>
    public class ColorScalesHelper
    {
        private static readonly ColorScalesHelper Helper = new();

        public static ColorScalesHelper Instance() => Helper;

        public byte[][] CreateColorIndex(RtWorkflow.ColorScaleSetup setup)
        {
            var gray = setup?.Name != null && (setup.Name.EqualsIgnoreCase("Gray") || setup.Name.EqualsIgnoreCase("Grey"));
            var index = new byte[256][];
            for (var i = 0; i < index.Length; i++)
            {
                var x = (setup?.Reverse ?? false ? 255 - i : i) / 255f;
                index[i] = gray
                    ? [ToByte(x), ToByte(x), ToByte(x)]
                    : [ToByte(1.5f - Math.Abs(4 * x - 3)), ToByte(1.5f - Math.Abs(4 * x - 2)), ToByte(1.5f - Math.Abs(4 * x - 1))];
            }

            return index;
        }

        private static byte ToByte(float v) => (byte)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }
}
