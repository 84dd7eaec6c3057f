/*
 * Computes, for every segmented pixel column, how close its spectrum comes to the sensor's maximum
 * signal, and how many of its values reach that maximum. The constructor chooses raw or
 * reflectance input from the "Base" module's type and derives the maximum pixel value from it. It
 * also adds two display variables, which need at least two property factors on the analysis.
 * SetLatestReferences must run before ApplyLocal, because it builds the dark-reference minimum
 * frame and the inverted RE frame for the current camera. ApplyLocal calls CalculateSaturation for
 * each column and writes the peak saturation percentage to result row 0 and the percentage of
 * saturated values to row 1.
 */
using System.Runtime.CompilerServices;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtSaturationModuleHolder : RtModelModuleHolder, RtModuleHolder.IReferencesHolder
{
    private readonly RtModelFramePool _framePool;

    /// <summary>
    /// Chooses whether ApplyLocal reads the raw value frame or the reflectance frame from the frame
    /// stack.
    /// </summary>
    private readonly bool _isTypeRaw;

    private readonly int _cameraId;

    /// <summary>
    /// Threshold at or above which a value counts as saturated; it comes from the workflow's
    /// maximum signal, or from 1.0 for non-raw input.
    /// </summary>
    private readonly float _maxPixelValue;

    private RtFrame _minRefMatrix;
    /// <summary>
    /// Per-value factors from the inverted RE header frame, applied to the offset value before it
    /// is divided by the headroom.
    /// </summary>
    private RtFrame _reMatrixInversed;
    /// <summary>
    /// Identity of the dark reference the frames were last built from; a new object triggers a
    /// rebuild.
    /// </summary>
    private DarkReference _lastDarkReference;

    public RtSaturationModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount frameRows,
        LineWidth frameColumns, BandNames rowsBandNames, int blocks, SegmentationList segmentations,
        WorkflowInfo info)
        : base(analyse, modelParameter, frameRows, frameColumns, rowsBandNames, blocks, segmentations)
    {
        Info = info;
        var baseModule = modelParameter.Model.GetModule("Base");
        // If the parameter is missing, the type defaults to "raw"; any other value means
        // reflectance-scaled input.
        var type = baseModule.HasParameter("type") ? baseModule.GetString("type") : "raw";

        var maxValue = Info.MaxSignal.Value;

        _isTypeRaw = type.Equals("raw");
        if (!_isTypeRaw)
        {
            maxValue = 1.0f;
        }

        _maxPixelValue = MaxSignal.GetMaxPixelValue(maxValue);

        // Without a camera, references are looked up for camera 0.
        _cameraId = info.Camera?.CameraId ?? 0;

        _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames,
            RtModelFrame.ModelFrameType.Quantification, 300);

        var saturationIndex = (PropertyFactor)analyse.PropertyFactors[0];
        // Property factor 0 is shown from result row 0, the peak saturation.
        RealtimeVariables.Add(new RtVariableIntensity(this, saturationIndex));

        var percentageSaturatedPixelIndex = (PropertyFactor)analyse.PropertyFactors[1];
        // Property factor 1 reads result row 1, the percentage of saturated values.
        RealtimeVariables.Add(new RtVariableSaturation(this, percentageSaturatedPixelIndex, 1));
    }

    public override bool RequireAllFrames()
    {
        return false;
    }

    public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
    {
        Segmentations.SetFrame(frameStack, chunk);
        // Only the model frame is pooled here, because ApplyLocal reads raw or reflectance data
        // straight from the frame stack.
        frameStack.AddModelFrame(_framePool.Frame(chunk));
    }

    public override void CleanUp()
    {
        base.CleanUp();
        _framePool.CleanUp();
    }

    public void SetLatestReferences(RtReference references, int blocks, bool calculatePixelMask)
    {
        var darkReference = references.DarkReference[_cameraId];
        // The frames are rebuilt on the first call, or when the camera's dark reference object is
        // different from the last one; both frames are rebuilt together.
        if (_minRefMatrix == null || !ReferenceEquals(darkReference, _lastDarkReference))
        {
            // Without a dark reference, the minimum frame is all zeros, so every value is measured
            // from zero.
            _minRefMatrix = new RtFrame(darkReference?.Average() ?? FloatFrame.CreateWithValue(BandCount.Value,
                LineWidth.Value, 0), blocks);
            _lastDarkReference = darkReference;

            var header = references.BinaryHeader[_cameraId];
            // Without a binary header, the factor frame is all ones, so values pass through
            // unscaled.
            _reMatrixInversed = new RtFrame(header != null
                ? RefFrame.CreateHeaderFrame(header.RE, header, false).Inverse()
                : FloatFrame.CreateWithValue(BandCount.Value, LineWidth.Value, 1), blocks);
        }
    }

    protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
        BlockInfo blockInfo)
    {
        var thread = blockInfo.Thread;
        var block = blockInfo.Block;

        var segmentationBlock = Segmentations.IsWithinSample(in preProcessingFrame, blockInfo.Chunk, thread,
            block);
        if (segmentationBlock.NumberWithin <= 0)
            return;

        // Requires SetLatestReferences to have run already, since the minimum frame below is used
        // without a null check.
        var reMatrixInversed = _reMatrixInversed?.GetFloatMatrix(block).Matrix;
        var frameStack = blockInfo.FrameStack;
        // Reads the original raw or reflectance values, not the pretreated frame passed in.
        var floatFrame = (_isTypeRaw ? frameStack.RawValuesFrame : frameStack.ReflectanceFrame).GetFloatMatrix(block);
        var matrix = floatFrame.Matrix;
        var resultFrameMatrix = resultFrame.GetFloatMatrix(block).Matrix;
        var minMatrix = _minRefMatrix.GetFloatMatrix(block).Matrix;

        for (var i = 0; i < matrix.ColumnCount; i++)
        {
            if (!segmentationBlock.WithinArray[i])
                continue;

            (var saturation, var numberOfSaturatedPixels) = CalculateSaturation(reMatrixInversed, matrix,
                minMatrix, i, _maxPixelValue);

            // Saved as percentage
            resultFrameMatrix[0, i] = saturation * 100;
            // Fraction of saturated rows as a percentage; for example, 3 saturated values out of
            // 200 rows give 1.5.
            resultFrameMatrix[1, i] = numberOfSaturatedPixels * 100f / matrix.RowCount;
        }
    }

    public static (float saturation, int saturatedPixels) CalculateSaturation(
        Matrix<float> reMatrixInversed, Matrix<float> matrix,
        Matrix<float> minMatrix, int i, float maxPixelValue)
    {
        // The casts assume dense column-major storage, so column i occupies Data[i*rowCount] up to
        // Data[i*rowCount+rowCount-1].
        var matrixStorage = (MathNet.Numerics.LinearAlgebra.Storage.DenseColumnMajorMatrixStorage<float>)matrix.Storage;
        var minStorage = (MathNet.Numerics.LinearAlgebra.Storage.DenseColumnMajorMatrixStorage<float>)minMatrix.Storage;
        var reStorage = (MathNet.Numerics.LinearAlgebra.Storage.DenseColumnMajorMatrixStorage<float>)
            reMatrixInversed.Storage;

        var rowCount = matrix.RowCount;
        var offset = i * rowCount;

        var dataArray = matrixStorage.Data;
        var minArray = minStorage.Data;
        var reArray = reStorage.Data;

        var saturation = 0f;
        var numberOfSaturatedPixels = 0;

        for (var j = 0; j < rowCount; j++)
        {
            var index = offset + j;
            var pixel = dataArray[index];

            // A value at or above the maximum sets saturation to 1. It is the only way to reach 1,
            // because all other values are capped at 0.99.
            if (pixel >= maxPixelValue)
            {
                numberOfSaturatedPixels++;
                saturation = 1;
                continue;
            }

            var minValue = minArray[index];
            // Headroom between the dark minimum and the maximum; when it is zero or less, the
            // value is left out of the peak.
            var a = maxPixelValue - minValue;
            if (a <= 0)
                continue;

            var value = pixel - minValue;
            // Values at or below the dark minimum are skipped, and once a saturated value has been
            // found only the count keeps changing.
            if (value <= 0f || saturation >= 1)
                continue;

            value *= reArray[index];
            // Example: maximum 1000, minimum 200, value 600 and factor 1 give 400/800 = 0.5, which
            // is later stored as 50.
            var sat = value / a;
            if (sat > 0.99f) sat = 0.99f;

            if (sat > saturation)
                saturation = sat;
        }

        return (saturation, numberOfSaturatedPixels);
    }

    protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
        RtModelParameters modelParameter)
    {
        var names = new List<string>();

        foreach (var variable in analyse.PropertyFactors)
        {
            names.Add(analyse.Uid + "_" + variable.Uid);
        }

        return names;
    }

    public class RtVariableIntensity : RtVariable
    {
        private readonly byte[] _saturationColor = new byte[] { 255, 255, 255 };

        public RtVariableIntensity(RtModuleHolder holder, PropertyFactor factor, int index = 0) : base(holder,
            factor, index)
        {
        }

        public override byte[] GetValue(Matrix<float> matrix, int i, byte[][] colorIndex, byte intensity,
            BlockInfo blockInfo)
        {
            var saturation = matrix[index, i];

            // Exactly 100 only occurs when some value reached the maximum, and such pixels are
            // drawn white.
            if (saturation == 100.0f)
                return _saturationColor;

            // Other values go through the colour map after scaling by the base variable's min and
            // invAbs.
            return colorIndex[BreezeColor.ToRGB(((saturation - min) * invAbs))];
        }
    }

    public class RtVariableSaturation : RtVariable
    {
        /// <summary>
        /// 256 grey RGB triplets, one for each possible intensity byte.
        /// </summary>
        private readonly byte[][] intensityArray = new byte[256][];

        public RtVariableSaturation(RtModuleHolder holder, PropertyFactor factor, int index = 0) : base(holder,
            factor, index)
        {
            for (var i = 0; i < intensityArray.Length; i++)
            {
                intensityArray[i] = new[] { (byte)i, (byte)i, (byte)i };
            }
        }

        public override byte[] GetValue(Matrix<float> matrix, int i, byte[][] colorIndex, byte intensity,
            BlockInfo blockInfo)
        {
            var saturation = matrix[index, i];

            // Columns with no saturated values show the grey of the given intensity instead of a
            // map colour.
            if (saturation == 0.0f)
                return intensityArray[intensity];

            return colorIndex[BreezeColor.ToRGB(((saturation - min) * invAbs))];
        }
    }
}
