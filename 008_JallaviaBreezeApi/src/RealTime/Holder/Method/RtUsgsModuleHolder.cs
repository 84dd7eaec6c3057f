/*
 * Classifies block pixels against reference spectra held as UsgsReference, handing the fit itself
 * to CostClass.CalculateRSquare. The constructor builds one reference per configured endmember and
 * flags those whose rule image is requested as a property factor. It then registers the output
 * variables and gathers the references into a UsgsManager with the match settings. ApplyLocal runs
 * the pretreatments on the block and passes the result matrix, the manager, the threshold and
 * blockInfo.Thread to the cost calculation.
 */
using MathNet.Numerics;
using System.Text.Json;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Usgs;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Arc;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using System.Numerics;

#pragma warning disable CA1416
#pragma warning disable CS8509

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtUsgsModuleHolder : RtClassificationModelModuleHolder
{
  private readonly UsgsManager  usgsManager;
  private readonly float        _threshold;

  public int NumberOfRuleImageOutputs { get; }

  public RtUsgsModuleHolder(
    Analyse analyse,
    IList<IRtModule> pretreatments,
    RtModelParameters modelParameter,
    BandCount bandCount,
    LineWidth frameColumns,
    BandNames bandNames,
    int threads,
    int blocks,
    SegmentationList segmentations)
    : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
  {
    RtModelParameters.RtModel model = modelParameter.Model;
    RtModelParameters.RtModuleSetup setup = model.GetModule("Base");
    _threshold = setup.GetScalarFloat("threshold");
    float[] xData = bandNames.ToFloatArray();
    List<UsgsReference> references = new();

    int endMembers = setup.GetScalarInt("endMembers");
    NumberOfRuleImageOutputs = setup.GetScalarInt("ruleImages");
    bool storeRuleOutput = NumberOfRuleImageOutputs > 0;
    var saveAll = setup.GetScalarFloat("saveAll");
    // saveAll is the default for the three rule output switches, so setting it alone turns all
    // three on.
    bool ruleOutputFit = setup.GetScalarFloat("ruleOutputFit", saveAll) > 0;
    bool ruleOutputDepth = setup.GetScalarFloat("ruleOutputDepth", saveAll) > 0;
    bool ruleOutputWeighted = setup.GetScalarFloat("ruleOutputWeighted", saveAll) > 0;

    // The first enabled switch names the rule image, in the order Fit, Depth, WeightedFitDepth.
    // With saveAll on, the name is Fit, and a reference named X is looked up as the property
    // factor "Fit: X".
    string mainImageName = ruleOutputFit ? "Fit" :
      ruleOutputDepth ? "Depth" :
      ruleOutputWeighted ? "WeightedFitDepth" :
      "";

    for (int i = 1; i <= endMembers; ++i)
    {
      UsgsReference reference = new(model.GetModule("endMember" + i), xData, blocks);
      if (storeRuleOutput)
      {
        var name = mainImageName + ": " + reference.Name;
        var index = analyse.PropertyFactors.IndexOf(name);
        if (index >= 0)
        {
          // All three output switches are copied to the reference, not only the one that chose the
          // name.
          reference.RuleImage = true;
          reference.RuleOutputDepth = ruleOutputDepth;
          reference.RuleOutputWeightedFitDepth = ruleOutputWeighted;
          reference.RuleOutputFit = ruleOutputFit;
        }
      }
      references.Add(reference);
    }

    // create variables
    RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor.ToGroupedClasses()));
    int n = 1;
    foreach (PropertyFactor factor in analyse.PropertyFactors)
    {
      RealtimeVariables.Add(new RtVariable(this, factor, n++));
    }

    // The number of matches comes from the setup; checking the signs of depths defaults to true
    // when the setup has no entry for it.
    usgsManager = new(references)
    {
      CheckSignsOfDepths = setup.GetBool("checkSignsOfDepths", true),
      NumberOfMatches = setup.GetScalarInt("numberOfMatches")
    };

    // add pre-procesing module
    PreProcessingModules.AddRange(pretreatments);
  }

  protected internal sealed override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
  {
    var bandNames = new List<string>();
    foreach (var model in modelParameter.Models)
    {
      bandNames.Add(model.Name);
    }

    return bandNames;
  }

  protected internal sealed override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
  {
    int index = blockInfo.Block;
    var fm = preProcessingFrame.GetFloatMatrix(index);
    // Pretreatments are applied in list order to the block's matrix before the fit reads it.
    for (int p = 0; p < PreProcessingModules.Count; p++)
    {
      IRtModule rtModule = PreProcessingModules[p];
      rtModule.Apply(fm, index);
    }
    
    CostClass.CalculateRSquare(fm.Matrix, resultFrame.GetFloatMatrix(index).Matrix, index, usgsManager,
      _threshold, blockInfo.Thread);
  }


  /// <summary>
  /// Shares the reference list and derived sizes with the cost calculation. MaxNumberOfFeatures is
  /// the largest Data count over every feature and not-feature of every reference. For example,
  /// features of 12 and 30 points and a not-feature of 8 give 30, and an empty reference list gives
  /// 0.
  /// </summary>
  public class UsgsManager
  {
    public readonly List<UsgsReference> ReferenceList;
    public readonly PolyfitManager PolyfitManager = new();
    public readonly int MaxNumberOfFeatures;
    public int NumberOfMatches { get; init; }
    public bool CheckSignsOfDepths { get; init; } = true;
    public readonly int NumberOfRuleImages;

    public UsgsManager(List<UsgsReference> referenceList)
    {
      ReferenceList = referenceList;
      MaxNumberOfFeatures = referenceList
        .SelectMany(r => new[]
          {
            r.Features.Select(f => f.Data.Count).DefaultIfEmpty(0).Max(),
            r.NotFeatures.Select(nf => nf.Data.Count).DefaultIfEmpty(0).Max()
          })
        .DefaultIfEmpty(0)
        .Max();
      NumberOfRuleImages = referenceList.Count(r => r.RuleImage);
    }
  }
}
