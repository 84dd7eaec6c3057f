/*
 * Subtracts a minimum reference from each block of a frame before later processing steps run.
 * SetLatestReferences stores the measurement frame count and rebuilds the RefFrame only when the
 * white or dark reference object has changed. SetFrameNumber then turns the frame's position into
 * two blend weights. When an after reference is present and the frame count is positive, Apply
 * subtracts a weighted blend of MinRefFrame and MinAfterRefFrame, using AVX-512 or AVX2 vectors
 * with a scalar tail. Otherwise it subtracts MinRefFrame alone.
 */
using System;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class AbstractRadRefRtModule : IRtModule
{
  /// <summary>
  /// Upper bound that CheckData clamps to when checkMaxValue is set; values above it are replaced
  /// by it.
  /// </summary>
  public const int MaximumReflectance = 10;

  protected RefFrame _refFrame;
  protected ValueCorrectionPixels _valueCorrectionPixels;
  private readonly IntegrationTimes _integrationTimes;
  private readonly RtWorkflow.ReferenceConvertTo _convertTo;

  /// <summary>
  /// Fixed at construction; when false, CheckData returns at once and leaves the matrix untouched.
  /// </summary>
  private readonly bool _checkData;
  private WhiteReference _latestWhiteReference;
  private DarkReference _latestDarkReference;

  /// <summary>
  /// Weight of MinRefFrame in the blend; _percentAfter is the weight of MinAfterRefFrame, and the
  /// two always sum to 1.
  /// </summary>
  private double _percent;
  private double _percentAfter;

  /// <summary>
  /// Zero means there is no frame count, so SetFrameNumber computes no weights and Apply subtracts
  /// only MinRefFrame.
  /// </summary>
  private int _frameCount;

  // Precomputed SIMD vectors for the interpolation between the references
  private Vector512<float> _percentVector512, _percentAfterVector512;
  private Vector256<float> _percentVector256, _percentAfterVector256;

  public AbstractRadRefRtModule(ValueCorrectionPixels valueCorrectionPixels, IntegrationTimes integrationTime,
    RtWorkflow.ReferenceConvertTo convertTo)
  {
    _valueCorrectionPixels = valueCorrectionPixels;
    _integrationTimes = integrationTime;
    _convertTo = convertTo;
    // Checking is needed when flagged pixels must be recorded for value correction, or when the
    // result is converted to absorbance.
    _checkData = valueCorrectionPixels.ApplyValueCorrection || _convertTo.Equals(RtWorkflow.ReferenceConvertTo.Absorbance);
  }

  /// <summary>
  /// This constructor leaves _checkData false, so CheckData does nothing, and it sets no
  /// integration times or conversion target.
  /// </summary>
  public AbstractRadRefRtModule(RefFrame refFrame)
  {
    _refFrame = refFrame;
  }

  public RefFrame RefFrame
  {
    get { return _refFrame; }
  }

  public StrayLightManager StrayLightFrame { get; set; }

  public void SetFrameNumber(long frameNumber)
  {
    if (_frameCount > 0)
    {
      // The weight falls linearly from 1 at frame 0 to 0 at the last frame. With 5 frames, frame 0
      // gives 4/4 = 1 and frame 3 gives 1/4 = 0.25, so _percentAfter is 0.75.
      _percent = (double)(_frameCount - 1 - frameNumber) / (_frameCount - 1);
      _percentAfter = 1.0 - _percent;

      // Precompute SIMD vectors once per frame
      if (Avx512F.IsSupported)
      {
        _percentVector512 = Vector512.Create((float)_percent);
        _percentAfterVector512 = Vector512.Create((float)_percentAfter);
      }
      else if (Avx2.IsSupported)
      {
        _percentVector256 = Vector256.Create((float)_percent);
        _percentAfterVector256 = Vector256.Create((float)_percentAfter);
      }
    }
  }

  /// <summary>
  /// Fails with MissingReferences until a RefFrame has been set. Stray light is corrected first,
  /// and then the reference is subtracted in place in xMatrix.
  /// </summary>
  public virtual unsafe void Apply(FloatMatrix xMatrix, int block)
  {
    if (_refFrame == null)
    {
      throw new CodedException(CodedMessage.MissingReferences, null, LogType.Error);
    }

    // Clears the pixels flagged for this block by the previous frame, so CheckData starts from an
    // empty list.
    _valueCorrectionPixels?.Block(block)?.Reset();

    StrayLightFrame?.Apply(xMatrix, block);

    if (_refFrame.MinRefFrame != null)
    {
      FloatMatrix minMatrix = _refFrame.MinRefFrame!.GetFloatMatrix((BlockIndex)block);
      // Blending needs both the after reference and the weights set by SetFrameNumber;
      // SetFrameNumber has to be called for each frame before Apply.
      if (_refFrame.MinAfterRefFrame != null && _frameCount > 0)
      {
        int length = xMatrix.Data.Length;
        float[] xData = _refFrame.MinRefFrame!.GetFloatMatrix((BlockIndex)block).Data;
        float[] yData = _refFrame.MinAfterRefFrame!.GetFloatMatrix((BlockIndex)block).Data;
        fixed (float* pX = &xMatrix.Data[0], pMin = &xData[0], pAfter = &yData[0])
        {
          int i = 0;

          // AVX512 path — process 16 floats per iteration
          if (Avx512F.IsSupported)
          {
            int simdLen = Vector512<float>.Count; // 16
            // Runs while a full 16-float vector still fits; any remainder is left for the scalar
            // tail.
            for (; i <= length - simdLen; i += simdLen)
            {
              Vector512<float> xVec = Avx512F.LoadVector512(pX + i);
              Vector512<float> minVec = Avx512F.LoadVector512(pMin + i);
              Vector512<float> afterVec = Avx512F.LoadVector512(pAfter + i);

              // sub = x - min*percent - after*percentAfter
              Vector512<float> sub = Avx512F.Subtract(xVec, Avx512F.Multiply(minVec, _percentVector512));
              sub = Avx512F.Subtract(sub, Avx512F.Multiply(afterVec, _percentAfterVector512));
              Avx512F.Store(pX + i, sub);
            }
          }
          // AVX2 path — process 8 floats per iteration
          else if (Avx2.IsSupported)
          {
            int simdLen = Vector256<float>.Count; // 8
            for (; i <= length - simdLen; i += simdLen)
            {
              Vector256<float> xVec = Avx.LoadVector256(pX + i);
              Vector256<float> minVec = Avx.LoadVector256(pMin + i);
              Vector256<float> afterVec = Avx.LoadVector256(pAfter + i);

              Vector256<float> sub = Avx.Subtract(xVec, Avx.Multiply(minVec, _percentVector256));
              sub = Avx.Subtract(sub, Avx.Multiply(afterVec, _percentAfterVector256));
              Avx.Store(pX + i, sub);
            }
          }

          // Scalar tail
          if (i < length)
          {
            // Finishes the elements left after the vector loop, or all of them when neither
            // AVX-512 nor AVX2 is available, because i is still 0 then.
            float* pxS = pX + i;
            float* minS = pMin + i;
            float* afterS = pAfter + i;
            while (i < length)
            {
              *pxS = *pxS - (float)(*minS * _percent + *afterS * _percentAfter);
              i++;
              pxS++;
              minS++;
              afterS++;
            }
          }

        }
      }
      else
      {
        // Without an after reference or a frame count, only MinRefFrame is subtracted, with the
        // result written back into mX.
        Matrix<float> mX = xMatrix.Matrix;
        mX.Subtract(minMatrix.Matrix, mX);
      }
    }
  }

  /// <summary>
  /// With value correction or an absorbance result, values that the later steps cannot take are
  /// replaced: non-finite or negative values become 0 and, when checkMaxValue, values above
  /// MaximumReflectance become MaximumReflectance. Replaced cells are flagged for the value
  /// correction of this block.
  /// </summary>
  protected void CheckData(FloatMatrix xMatrix, int block, bool checkMaxValue)
  {
    if (!_checkData)
    {
      return;
    }

    // Flags are recorded only when value correction is on; in the absorbance-only case values are
    // still replaced but nothing is recorded.
    var info = _valueCorrectionPixels is { ApplyValueCorrection: true } ? _valueCorrectionPixels.Block(block) : null;
    var data = xMatrix.Data;
    var length = xMatrix.MatrixArea;
    for (var i = 0; i < length; i++)
    {
      var v = data[i];
      if (!float.IsFinite(v) || v < 0)
      {
        data[i] = 0;
        info?.Add(i);
      }
      else if (checkMaxValue && v > MaximumReflectance)
      {
        data[i] = MaximumReflectance;
        info?.Add(i);
      }
    }
  }

  /// <summary>
  /// Set the latest references
  /// </summary>
  public RefFrame SetLatestReferences(RtReference references, int blocks, int[] incIdxArray, int cameraId = 0,
    IntegrationTimes integrationTimes = null)
  {
    // The frame count is stored on every call, even when the references have not changed.
    FrameCount totalWeight = references.MeasurementFrameCount;
    // A missing MeasurementFrameCount gives 0, which turns off the before/after blend in Apply.
    _frameCount = totalWeight != null ? totalWeight.Value : 0;

    WhiteReference latestWhiteReference = references.WhiteReference[cameraId];
    DarkReference latestDarkReference = references.DarkReference[cameraId];

    // Only recalculate if the references have changed.
    if (_latestWhiteReference == latestWhiteReference &&
        _latestDarkReference == latestDarkReference)
    {
      // Both references are the same objects as last time, so the cached RefFrame is returned and
      // not rebuilt.
      return _refFrame;
    }
    // When the caller passes integration times they take precedence; otherwise the ones given at
    // construction are used.
    _refFrame = RefFrame.CreateRefFrameFromReferences(references, blocks, incIdxArray, _convertTo, cameraId, StrayLightFrame, integrationTimes ?? _integrationTimes);

    _latestWhiteReference = latestWhiteReference;
    _latestDarkReference = latestDarkReference;
    return _refFrame;
  }

  public void CleanUp()
  {
    // After this, Apply throws until references are set again, and SetLatestReferences always
    // rebuilds because the cached references are gone.
    _refFrame = null;
    _latestWhiteReference = null;
    _latestDarkReference = null;
    _valueCorrectionPixels = null;
  }

  /// <summary>
  /// Only used for test
  /// </summary>
  public void InitForTest(FloatMatrix minRefMatrix, FloatMatrix maxRefMatrix, int blocks)
  {
    // Builds the RefFrame straight from two matrices, with no after references and no stray light.
    _refFrame = RefFrame.CreateRefFrame(minRefMatrix.ToFrame(), maxRefMatrix.ToFrame(), null, null, blocks, 0);
  }

  public void SetRefFrame(RefFrame refFrame)
  {
    _refFrame = refFrame;
  }

  public void SetFrameCount(int frameCount)
  {
    // Lets the blend weights be driven without going through SetLatestReferences.
    _frameCount = frameCount;
  }
}
