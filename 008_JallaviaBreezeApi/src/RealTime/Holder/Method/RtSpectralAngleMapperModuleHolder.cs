/*
 * Classifies each pixel column of a block by its spectral angle to a set of endmember reference
 * spectra. The constructor crops each reference to the configured wavelength regions and runs on
 * it the same pretreatments that ApplyLocal later runs on the frame. It also records each
 * reference's threshold and rule image row. ApplyLocal compares every column spectrum with each
 * usable reference over the same regions. It then writes the winning class, optionally the winning
 * angle, and optionally each reference's angle into the result matrix.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Unmixing;
using static Jallavia.Breeze.Api.RealTime.Unmixing.Sample;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using System.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Storage;


#pragma warning disable CS8509
#pragma warning disable CA1416

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtSpectralAngleMapperModuleHolder : RtClassificationModelModuleHolder
{
  private readonly List<ReferenceInfo>       _referenceList = new();
  private readonly List<BandRegion>          _regions;
  private readonly bool                      _storeClosestRuleImage;

  /// <summary>
  /// Data is null when the reference does not lie inside the cropped wavelengths; such a reference
  /// is skipped during classification but still keeps its class number.
  /// </summary>
  private record ReferenceInfo(float[]? Data, bool StoreRuleImage, int RuleIndexOffset, float Threshold);

  public RtSpectralAngleMapperModuleHolder(
    Analyse analyse,
    IList<IRtModule> pretreatments,
    RtModelParameters modelParameter,
    BandCount bandCount,
    LineWidth frameColumns,
    BandNames rowsBandNames,
    int blocks,
    SegmentationList segmentations)
    : base(analyse, modelParameter, bandCount, frameColumns, rowsBandNames, blocks, segmentations)
  {
    // initialize module
    RtModelParameters.RtModel model = modelParameter.Model;
    RtModelParameters.RtModuleSetup setup = model.GetModule("Base");
    float[] y = rowsBandNames.ToFloatArray();
    List<WavelengthRegion> wavelengthRegions = ParseRegions(setup);
   _regions = WavelengthStartEnd(wavelengthRegions, y);
    float[] x = WavelengthCrop(_regions, y);

    int endMembers = setup.GetScalarInt("endMembers");
    float[] thresholds = setup.GetVectorFloat("thresholds");
    float threshold = setup.GetScalarFloat("threshold");
    // A missing or single threshold is repeated for every endmember, so 3 endmembers with
    // thresholds [0.2] become [0.2, 0.2, 0.2]; any other count must match the endmember count
    // exactly.
    if (thresholds.Length == 0)
    {
      thresholds = Enumerable.Repeat(threshold, endMembers).ToArray();
    }
    else if (thresholds.Length == 1)
    {
      thresholds = Enumerable.Repeat(thresholds[0], endMembers).ToArray();
    }
    else if (thresholds.Length != endMembers)
    {
      throw new Exception($"Invalid number of thresholds: expected {endMembers}, but found {thresholds.Length}.");
    }

    bool storeRuleImage = setup.GetScalarFloat("ruleImages") > 0;
    _storeClosestRuleImage = setup.GetScalarFloat("closestRuleImage") > 0;

    GaussianResampler resampler = new();

    // Row 0 of the result holds the class and row 1 holds the closest angle when that output is
    // on, so rule image rows start after them. With the closest angle stored, property factor 0
    // goes to row 2.
    int ruleIndexOffset = 1 + (_storeClosestRuleImage ? 1 : 0);
    for (int i = 1; i <= endMembers; ++i)
    {
      Reference reference = new(model.GetModule("endMember" + i));
      float[]? data = null;
      if (reference.Inside(x))
      {
        reference.InterpolateInside(x, resampler);
        FloatMatrix m = new(reference.Data.Storage.ToArray());
        foreach (IRtModule preProcessing in pretreatments)
        {
          preProcessing.Apply(m, 0);
        }
        data = m.Data;
      }
      // Without rule images, or when no property factor is named after this reference, the index
      // is -1 and StoreRuleImage is false, so the offset is never used.
      int index = storeRuleImage ? analyse.PropertyFactors.IndexOf("Rule: " + reference.Name) : -1;
      _referenceList.Add(new ReferenceInfo(data, index >= 0, ruleIndexOffset + index, thresholds[i - 1]));
    }

    // create variables
    RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor.ToGroupedClasses()));
    int n = 1;
    foreach (PropertyFactor factor in analyse.PropertyFactors)
    {
      RealtimeVariables.Add(new RtVariable(this, factor, n++));
    }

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
    FloatMatrix preProcessingMatrix = preProcessingFrame.GetFloatMatrix(index);

    for (int p = 0; p < PreProcessingModules.Count; p++)
    {
      IRtModule rtModule = PreProcessingModules[p];
      rtModule.Apply(preProcessingMatrix, index);
    }

    Matrix<float> dMatrix = preProcessingMatrix.Matrix;
    // The storage is column-major, so the spectrum of column w starts at w * height and runs down
    // the band rows.
    float[] data = ((DenseColumnMajorMatrixStorage<float>)dMatrix.Storage).Data;
    int width = dMatrix.ColumnCount;
    int height = dMatrix.RowCount;

    Matrix<float> f = resultFrame.GetFloatMatrix(index).Matrix;
    for (int w = 0; w < width; w++)
    {
      int bestIndex = -1;
      // Any finite angle (at most pi) is below this start value, so the first reference within
      // its threshold always sets bestAngle.
      float bestAngle = int.MaxValue;
      int iSpectrum = w * height;

      for (int i = 0; i < _referenceList.Count; i++)
      {
        (float[]? referenceData, bool storeRuleImage, int ruleIndexOffset, float threshold) = _referenceList[i];
        if (referenceData is null)
          continue;

        double num = 0.0;
        double den1 = 0.0;
        double den2 = 0.0;

        // jReference walks the cropped reference contiguously across all regions, while j indexes
        // the band row. It advances even when j is past the matrix height, which keeps the two
        // aligned.
        int jReference = 0;
        foreach (var r in _regions)
        {
          for (int j = r.Start; j <= r.Stop; j++, jReference++)
          {
            if (j < height)
            {
              float de = referenceData[jReference];
              float iv = data[iSpectrum + j];
              num += de * iv;
              den1 += de * de;
              den2 += iv * iv;
            }
          }
        }

        // This is the angle between the two vectors: proportional spectra give a cosine of 1 and
        // an angle of 0. A zero vector gives NaN, which fails both comparisons below.
        float currentAngle = (float)Math.Acos(num / Math.Sqrt(den1 * den2));
        // Only references within their own threshold are compared, so the closest of those wins
        // whatever the reference order.
        if (currentAngle <= threshold && currentAngle < bestAngle)
        {
          bestIndex = i;
          bestAngle = currentAngle;
        }
        if (storeRuleImage)
        {
          f[ruleIndexOffset, w] = currentAngle;
        }
      }

      if (bestIndex < 0)
      {
        // Class 0 means no reference was within its threshold; the
        // closest-angle row then holds -1.
        f[0, w] = 0;
        if (_storeClosestRuleImage)
        {
          f[1, w] = -1;
        }
      }
      else
      {
        // Classes are numbered from 1 in reference order, which leaves 0 for no match.
        f[0, w] = bestIndex + 1;
        if (_storeClosestRuleImage)
        {
          f[1, w] = bestAngle;
        }
      }
    }
  }

}
