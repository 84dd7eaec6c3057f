/*
 * Wraps plain ints as band, pixel and block indices so signatures tell them apart; the implicit
 * conversions still let callers pass an int wherever one is expected.
 */
namespace Jallavia.Breeze.Api.Frames;

public struct WavelengthIndex(int idx)
{
    public int Index = idx;

    public static implicit operator WavelengthIndex(int idx) => new( idx );

    public static WavelengthIndex FirstIndex => new( 0 );

    /// <summary>
    /// Same value as FirstIndex.
    /// </summary>
    public static WavelengthIndex Zero => new( 0 );

    public override string ToString() => $"WavelengthIndex{{{Index}}}";
}

public struct PixelIndex(int idx)
{
    public int Index = idx;

    public static implicit operator PixelIndex(int idx) => new( idx );

    public static PixelIndex First => new( 0 );

    public override string ToString() => $"PixelIndex{{{Index}}}";
}

/// <summary>
/// A frame divided with lines per block, (bands per block with interleave=Bsq).
/// </summary>
public struct BlockIndex(int idx)
{
    public int Index = idx;

    public static implicit operator BlockIndex(int idx) => new( idx );

    public override string ToString() => $"BlockIndex{{{Index}}}";
}
