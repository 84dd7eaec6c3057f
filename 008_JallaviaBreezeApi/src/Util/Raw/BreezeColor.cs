/*
 * Converts unit-range floats to 0–255 channel bytes and packs or unpacks three bytes as one 24-bit
 * RGB integer.
 */
using System.Runtime.CompilerServices;

namespace Jallavia.Breeze.Api.Util.Raw;

public class BreezeColor
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte ToRGB(float v)
    {
        // Adding 0.5 before truncation rounds, so 0.5 gives 128.
        float scaledValue = (v * 255) + 0.5f; // Scale and add 0.5 for rounding
        if (scaledValue < 0) return 0;
        if (scaledValue > 255) return 255;
        return (byte)scaledValue;
    }

    public static int Pack(byte r, byte g, byte b) =>
        (r << 16) | (g << 8) | b;

    public static (byte, byte, byte) UnpackBytes(int packed) =>
        ((byte)((packed >> 16) & 0xFF), (byte)((packed >> 8) & 0xFF), (byte)(packed & 0xFF));
}
