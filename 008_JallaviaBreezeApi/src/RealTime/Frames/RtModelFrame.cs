/*
 * Frame that carries model output for one analysis, tagged with that Analyse and a ModelFrameType.
 * One constructor wraps an existing matrix with no pool; the others allocate from band names, with
 * the band count equal to the number of names, either building a new BlockLayout or using a shared
 * one.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Frames;

public class RtModelFrame : RtFrame
{
    public RtModelFrame(Analyse analyse, FloatMatrix matrix, int blocks, ModelFrameType type)
        : base(matrix, blocks, null)
    {
        Analyse = analyse;
        Type = type;
    }

    /// <summary>
    /// No pool is given, so this frame is created with a null pool.
    /// </summary>
    public RtModelFrame(Analyse analyse, IList<string> bandNames, LineWidth frameColumns, int blocks,
        ModelFrameType type)
        : this(analyse, bandNames, frameColumns, blocks, null, type)
    {
    }

    public RtModelFrame(Analyse analyse, IList<string> bandNames, LineWidth frameColumns, int blocks, IFrameReleasePool pool,
        ModelFrameType type)
        : base(new BlockLayout(frameColumns, blocks), new BandCount(bandNames.Count), frameColumns,
            new BandNames(bandNames), pool)
    {
        Analyse = analyse;
        Type = type;
    }

    /// <summary>
    /// Takes a ready BlockLayout so every frame from one pool can share it.
    /// </summary>
    public RtModelFrame(BlockLayout blockLayout, Analyse analyse, IList<string> bandNames, LineWidth frameColumns, IFrameReleasePool pool,
        ModelFrameType type)
        : base(blockLayout, new BandCount(bandNames.Count), frameColumns, new BandNames(bandNames), pool)
    {
        Analyse = analyse;
        Type = type;
    }

    public ModelFrameType Type { get; }
    public Analyse Analyse { get; }

    /// <summary>
    /// FromClassification in RtModelFramePool chooses Classification or Combined; this code sets
    /// the other values only when a caller passes them.
    /// </summary>
    public enum ModelFrameType
    {
        Unknown,
        Quantification,
        Classification,
        Combined
    }
}
