using System.Collections.Generic;
using System.Text;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Variable;
using Type = Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;
/// <summary>Runtime-registered module: three predicted quantification outputs → pseudo-RGB bitmap.</summary>
public class RtPseudoRgbQuantificationModuleHolder : RtModelModuleHolder {
  private readonly RtModelFramePool _framePool;
  private readonly RgbSpec _rgbSpec;
  private readonly TriplePacker _triplePacker;

  public RtPseudoRgbQuantificationModuleHolder(
    Analyse analyse, RtModelParameters modelParameter,
    Type.BandCount bandCount, Type.LineWidth frameColumns, Type.BandNames bandNames,
    int blocks, SegmentationList segmentations)
    : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations) {
    _framePool = new RtModelFramePool(
      frameColumns, blocks, analyse, BandNames,
      RtModelFrame.ModelFrameType.Quantification, initialSize: 300);
    _rgbSpec     = ParseRgbSpec(modelParameter);
    RtPseudoRgbQuantificationModuleHolder.ChannelSpec[] specs = _rgbSpec.Specs;
    // The packer is built once from the parsed min/max, so a changed channel range needs a new
    // holder; all three specs must exist, which ParseRgbSpec always ensures.
    _triplePacker = new TriplePacker(specs[0].Min, specs[0].Max,
                                     specs[1].Min, specs[1].Max,
                                     specs[2].Min, specs[2].Max);
    RealtimeVariables.Add(
      new RtVariableRgb(this, (PropertyFactor)analyse.PropertyFactors[0]));
  }

  /// <summary>Lists the source analyse and property index of each configured channel.</summary>
  public override System.Collections.Generic.List<(string, int)>
      GetInputAnalyseProperty() {
    System.Collections.Generic.List<(string analyse, int index)> result = [];
    // A null Analyse yields an empty list. Channels with no analyse configured are left out, so
    // the list can hold fewer than three entries.
    if (Analyse != null) {
      foreach (RtPseudoRgbQuantificationModuleHolder.ChannelSpec spec in _rgbSpec.Specs) {
        if (!string.IsNullOrEmpty(spec.Analyse)) {
          result.Add((spec.Analyse, spec.Index));
        }
      }
    }
    return result;
  }

  /// <summary>This holder produces its own RGB bitmap from three source analyses.</summary>
  protected override bool ShouldCopyIntoFrame => false;

  protected internal sealed override System.Collections.Generic.IList<string> CreateBandNamesFromVariableNames(
    Analyse analyse, RtModelParameters modelParameter) {
    List<string> names = [];
    foreach (PropertyFactor pf in analyse.PropertyFactors) {
      // Band names take the form "<analyseUid>_<propertyUid>", one per property factor.
      names.Add(analyse.Uid + "_" + pf.Uid);
    }
    return names;
  }

  protected internal override void ApplyLocal(RtFrame a, RtModelFrame resultFrame, BlockInfo blockInfo) {
    // With PostApply set, the result frame is left untouched by this method.
    if (_rgbSpec.PostApply) {
      return;
    }
    RtFrameStack frameStack = blockInfo.FrameStack;
    RtPseudoRgbQuantificationModuleHolder.ChannelSpec[] specs = _rgbSpec.Specs;
    RtPseudoRgbQuantificationModuleHolder.ChannelSpec s1 = specs[0], s2 = specs[1], s3 = specs[2];
    // Each channel reads its own source analyse's model frame for the same block, so those frames
    // must already be on the stack when this runs.
    Matrix<float>   m1 = frameStack.ModelFrame(s1.Analyse, false).GetFloatMatrix(blockInfo.Block).Matrix;
    Matrix<float>   m2 = frameStack.ModelFrame(s2.Analyse, false).GetFloatMatrix(blockInfo.Block).Matrix;
    Matrix<float>   m3 = frameStack.ModelFrame(s3.Analyse, false).GetFloatMatrix(blockInfo.Block).Matrix;
    Matrix<float>   dst = resultFrame.GetFloatMatrix(blockInfo.Block).Matrix;
    // The column count comes from the first channel's matrix, and the other two are assumed to be
    // at least as wide.
    for (int i = 0; i < m1.ColumnCount; i++) {
      byte c1 = _triplePacker.MapToByte1(m1[s1.Index, i]);
      byte c2 = _triplePacker.MapToByte2(m2[s2.Index, i]);
      byte c3 = _triplePacker.MapToByte3(m3[s3.Index, i]);
      // Only row 0 of the result is written, holding one packed colour per column.
      dst[0, i] = BreezeColor.Pack(c1, c2, c3);
    }
  }

  public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks) {
    frameStack.AddModelFrame(_framePool.Frame(chunk));
  }

  public override void CleanUp() {
    base.CleanUp();
    _framePool.CleanUp();
  }

  /// <summary>
  /// Parses the per-channel configuration (Analyse + Index + Min + Max for
  /// three channels) plus the module-level <c>PostApply</c> flag.
  /// </summary>
  public static RgbSpec ParseRgbSpec(RtModelParameters modelParameter) {
    RtModelParameters.RtModuleSetup module = modelParameter.Model.GetModule("Base");
    ChannelSpec[] specs = new ChannelSpec[3];
    bool postApply = false;
    // Keys are numbered from 1 ("analyse1".."analyse3") while specs are indexed from 0. Missing
    // numeric keys default to 0, which leaves the channel with an empty range.
    for (int i = 1; i <= 3; i++) {
      string analyse = module.GetString("analyse" + i);
      int    idx     = module.GetScalarInt("index" + i, 0);
      float  min     = module.GetScalarFloat("min" + i, 0f);
      float  max     = module.GetScalarFloat("max" + i, 0f);
      // Any one of the three postApply flags turns on skipping for the whole module.
      if (module.GetBool("postApply" + i, false)) {
        postApply = true;
      }
      specs[i - 1] = new ChannelSpec(analyse, idx, min, max);
    }
    return new RgbSpec(postApply, specs);
  }

  /// <param name="PostApply">
  /// When true, ApplyLocal skips the conversion.
  /// </param>
  /// <param name="Specs">One entry per colour channel.</param>
  public readonly record struct RgbSpec(bool PostApply, ChannelSpec[] Specs);

  /// <param name="Analyse">Source analyse uid.</param>
  /// <param name="Index">Property-factor index within the source analyse.</param>
  /// <param name="Min">Lower-bound value; mapped to 0.</param>
  /// <param name="Max">Upper-bound value; mapped to 255.</param>
  public readonly record struct ChannelSpec(string Analyse, int Index, float Min, float Max);

  /// <summary>Maps three source values to bytes through a per-channel scale and
  /// offset computed from each channel's min/max.</summary>
  public class TriplePacker {
    private readonly float _s1, _o1;
    private readonly float _s2, _o2;
    private readonly float _s3, _o3;

    /// <summary>Pre-computes scale/offset for each of the three channels.</summary>
    public TriplePacker(float min1, float max1, float min2, float max2, float min3, float max3) {
      Compute(min1, max1, out _s1, out _o1);
      Compute(min2, max2, out _s2, out _o2);
      Compute(min3, max3, out _s3, out _o3);
    }

    /// <summary>Computes the scale/offset that maps [min, max] onto 0–255;
    /// a non-positive range yields zero for both.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void Compute(float min, float max, out float s, out float o) {
      float range = max - min;
      if (range > 0f) {
        s = 255f / range;
        o = -min * s;
      } else {
        s = 0f;
        o = 0f;
      }
    }

    /// <summary>Maps the C1 (R) source intensity to a full-range byte.</summary>
    public byte MapToByte1(float v) { return MapToByte(v, _s1, _o1); }

    /// <summary>Maps the C2 (G) source intensity to a full-range byte.</summary>
    public byte MapToByte2(float v) { return MapToByte(v, _s2, _o2); }

    /// <summary>Maps the C3 (B) source intensity to a full-range byte.</summary>
    public byte MapToByte3(float v) { return MapToByte(v, _s3, _o3); }

    /// <summary>Linear-map a value through the scale/offset, clamping to the byte range.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static byte MapToByte(float v, float s, float o) {
      // Adding 0.5 before truncation rounds to nearest. With min 10 and max 60, scale is 5.1 and
      // offset -51, so 20 gives 51 + 0.5 and maps to 51. A zero or inverted range gives scale and
      // offset 0, so every value maps to 0.
      float probe = v * s + o + 0.5f;
      // Values below min or above max are clamped rather than wrapped by the byte cast.
      if (probe < 0f) {
        return 0;
      }
      if (probe > 255f) {
        return 255;
      }
      return (byte)probe;
    }
  }
}
