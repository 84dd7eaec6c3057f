/*
 * Fills the bytes with repeated copies of a float; any trailing bytes past a multiple of four stay
 * unchanged.
 */
using System.Runtime.InteropServices;

namespace Jallavia.Breeze.Api.Util.Extensions;

public static class ByteArrayExtension
{
    public static void FillAsFloat(this byte[] array, float value)
    {
        MemoryMarshal.Cast<byte, float>(array.AsSpan()).Fill(value);
    }
}
