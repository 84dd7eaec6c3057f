/*
 * Combines the classification results of three other analyses for the same block into one ternary
 * class per pixel. For each source, the class id in row 0 either belongs to that source's
 * configured set or not. The three yes/no answers map to a class from 0 to 7. The source results
 * are read from the block's frame stack by analyse uid, so they must already be there when this
 * holder runs.
 */
using NumSharp;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using System.Collections;
using System.Text;
using MathNet.Numerics.LinearAlgebra;

#pragma warning disable CS8509
#pragma warning disable CA1416

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtTernaryRgbClassificationModuleHolder : RtClassificationModelModuleHolder
{
  /// <summary>
  /// Each uid names a source analysis whose model frame is read; the matching set holds the class
  /// ids that count as a hit for that source.
  /// </summary>
  private readonly string _analyseUid1;
  private readonly HashSet<int> _classes1;
  private readonly string _analyseUid2;
  private readonly HashSet<int> _classes2;
  private readonly string _analyseUid3;
  private readonly HashSet<int> _classes3;

  public RtTernaryRgbClassificationModuleHolder(
    Analyse analyse,
    RtModelParameters modelParameter,
    BandCount bandCount,
    LineWidth frameColumns,
    BandNames bandNames,
    int blocks,
    SegmentationList segmentations)
    : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
  {
    RtModelParameters.RtModuleSetup setup = modelParameter.Model.GetModule("Base");

    _analyseUid1 = setup.GetString("analyseUid1");
    _classes1 = new(setup.GetVectorInt("class1ids"));
    _analyseUid2 = setup.GetString("analyseUid2");
    _classes2 = new(setup.GetVectorInt("class2ids"));
    _analyseUid3 = setup.GetString("analyseUid3");
    _classes3 = new(setup.GetVectorInt("class3ids"));

    // create variables
    RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor));
  }

  protected override bool ShouldCopyIntoFrame { get; } = false;

  protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
  {
    var bandNames = new List<string>();
    bandNames.AddRange(modelParameter.Models.Select(model => model.Name));
    return bandNames;
  }

  /// <summary>
  /// The preprocessing frame is not used; all input comes from the source model frames.
  /// </summary>
  protected internal override void ApplyLocal(RtFrame _, RtModelFrame resultFrame, BlockInfo blockInfo)
  {
    RtFrameStack fs    = blockInfo.FrameStack;
    Matrix<float> mat1 = fs.ModelFrame(_analyseUid1!).GetFloatMatrix(blockInfo.Block).Matrix;
    Matrix<float> mat2 = fs.ModelFrame(_analyseUid2!).GetFloatMatrix(blockInfo.Block).Matrix;
    Matrix<float> mat3 = fs.ModelFrame(_analyseUid3!).GetFloatMatrix(blockInfo.Block).Matrix;
    Matrix<float> r    = resultFrame.GetFloatMatrix(blockInfo.Block).Matrix;

    for (int i = 0; i < mat1.ColumnCount; ++i)
    {
      // Class ids are stored as floats and are truncated to int here before the set lookup.
      int class1 = (int)mat1[0, i];
      int class2 = (int)mat2[0, i];
      int class3 = (int)mat3[0, i];

      bool b1 = _classes1!.Contains(class1);
      bool b2 = _classes2!.Contains(class2);
      bool b3 = _classes3!.Contains(class3);
      // A hit in a single source maps to 3, 2 or 1 for sources 1, 2 or 3. Pairs map to 6 (sources
      // 1 and 2), 5 (1 and 3) and 4 (2 and 3), all three to 7 and none to 0. For example, hits in
      // sources 1 and 3 only give 5.
      r[0, i] = b1 switch
      {
        true when      b2 &&  b3 => 7,
        true when      b2 && !b3 => 6,
        true when  ! b2 &&  b3 => 5,
        true when  ! b2 &&  ! b3 => 3,
        false when     b2 &&  b3 => 4,
        false when     b2 &&  ! b3 => 2,
        false when ! b2 &&  b3 => 1,
        false when ! b2 &&  ! b3 => 0,
      };
    }
  }
}
