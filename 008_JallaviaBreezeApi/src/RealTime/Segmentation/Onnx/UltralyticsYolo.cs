/*
 * Turns a bitmap into a letterboxed, 0–1 scaled 1x3xHxW float tensor, and turns a YOLO-style
 * output (box, class scores and optional mask coefficients per candidate column), plus an optional
 * mask output, into predictions. The constructor reads the tensor shapes from the first input, the
 * first output and, when there is more than one output, the last output. PreProcess overwrites one
 * shared tensor and stores the scale ratio and padding, and ExtractPixels later reads that ratio,
 * so each frame needs PreProcess before PostProcess on the same instance. PostProcess decodes
 * candidates in parallel, suppresses overlaps through DnnUtils.NmsSuppress and, for mask models,
 * turns each kept box into a pixel list.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime.Tensors;
using Jallavia.Breeze.Api.RealTime.Segmentation.Onnx;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.ONNX;

public class UltralyticsYolo : IModelProcessing
{
    public enum ActivationKind
    {
        None,
        Sigmoid,
        Tanh,
        ReLU,
    }

    private interface IActivation
    {
        static abstract float Apply(float x);
    }

    public UltralyticsYolo(
        IReadOnlyDictionary<string, Microsoft.ML.OnnxRuntime.NodeMetadata> inputMetadata,
        IReadOnlyDictionary<string, Microsoft.ML.OnnxRuntime.NodeMetadata> outputMetadata, float iou, int activation)
    {
        var firstXInputMeta =
            inputMetadata.First().Value;
        var firstYOutputMeta =
            outputMetadata.First().Value;
        // The first output is laid out [batch, 4 box values + class scores (+ mask coefficients),
        // candidates], so four box rows are removed here; for example dims [1, 10, 100] give 6,
        // and with 2 mask channels the class count becomes 4 below.
        ClassCount = firstYOutputMeta.Dimensions[1] - 4;
        // The last output dimension is the candidate count, which PostProcessCore iterates over
        // one column at a time.
        _boxAndClassesDimension = firstYOutputMeta.Dimensions.Last();

        // The input's last two dimensions are taken as height then width; PreProcess letterboxes
        // into this size.
        _imgHeight = firstXInputMeta.Dimensions[^2];
        _imgWidth = firstXInputMeta.Dimensions[^1];

        _usingMask = outputMetadata.Count > 1; // must have 2 outputs as otherwise, no point using this class
        // Integers outside the enum select None, meaning raw class scores are compared against
        // minConfidence.
        if (Enum.IsDefined(typeof(ActivationKind), activation))
            _activation = (ActivationKind)activation;
        else
            _activation = ActivationKind.None;

        if (_usingMask)
        {
            var maskOutputMeta =
                outputMetadata.Last().Value;
            // The mask output is read as [batch, channels, height, width].
            _maskChannels = maskOutputMeta.Dimensions[1];
            _maskHeight = maskOutputMeta.Dimensions[2];
            _maskWidth = maskOutputMeta.Dimensions[3];
            _rationImgSzMaskSz = _imgHeight / _maskHeight;
            // Mask coefficients follow the class scores in each candidate column, so they are not
            // counted as classes.
            ClassCount -= _maskChannels;
        }

        // Allocated once and overwritten by every PreProcess call, so the returned tensor is the
        // same object each frame.
        _tensor = new DenseTensor<float>([1, 3, _imgHeight, _imgWidth]);
        _nmsIouThreshold = iou;
    }

    private readonly int _imgHeight;
    private readonly int _imgWidth;
    private readonly int _maskHeight;
    private readonly int _maskWidth;
    private readonly int _rationImgSzMaskSz;
    private readonly int _maskChannels;
    private float _padX;
    private float _padY;
    private readonly DenseTensor<float> _tensor;
    private int _originalHeight;
    private int _originalWidth;
    /// <summary>
    /// Set by PreProcess and reused by ExtractPixels to scale mask cells into pixel coordinates.
    /// </summary>
    private float _ratio;
    private readonly int _boxAndClassesDimension;
    private readonly float _nmsIouThreshold;

    private readonly bool _usingMask;
    private readonly ActivationKind _activation;

    /// <summary>
    /// Subclasses may overwrite both values after this constructor has run.
    /// </summary>
    protected int ClassCount;
    protected bool UseClassLabeling = true;

    public IReadOnlyList<IModelProcessing.Prediction> PostProcess(
        Microsoft.ML.OnnxRuntime.DisposableNamedOnnxValue[] inferenceResults,
        float minConfidence, Util.Image.RtRectangle boundingBox)
    {
        // Selects the generic instantiation once per call, so the per-score activation is resolved
        // statically inside the loop.
        return _activation switch
        {
            ActivationKind.None => PostProcessCore<ActNone>(inferenceResults, minConfidence, boundingBox),
            ActivationKind.Sigmoid => PostProcessCore<ActSigmoid>(inferenceResults, minConfidence, boundingBox),
            ActivationKind.Tanh => PostProcessCore<ActTanh>(inferenceResults, minConfidence, boundingBox),
            ActivationKind.ReLU => PostProcessCore<ActReLU>(inferenceResults, minConfidence, boundingBox),
            _ => PostProcessCore<ActSigmoid>(inferenceResults, minConfidence, boundingBox) // safe fallback
        };
    }

    private readonly struct ActNone : IActivation
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Apply(float x) => x;
    }

    private readonly struct ActSigmoid : IActivation
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Apply(float x) => 1f / (1f + MathF.Exp(-x));
    }

    private readonly struct ActTanh : IActivation
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Apply(float x) => MathF.Tanh(x);
    }

    private readonly struct ActReLU : IActivation
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Apply(float x) => x < 0f ? 0f : x;
    }

    /// <summary>
    /// Generic post-processing core. `TAct.Apply(x)` is compiled per concrete TAct,
    /// so all activation calls are devirtualized and can be inlined.
    /// </summary>
    private IReadOnlyList<IModelProcessing.Prediction> PostProcessCore<TAct>(
        Microsoft.ML.OnnxRuntime.DisposableNamedOnnxValue[] inferenceResults,
        float minConfidence,
        Util.Image.RtRectangle boundingBox)
        where TAct : IActivation
    {
        // A concurrent bag because the parallel loop adds from many threads; its order is
        // arbitrary until NMS and the final sort.
        var boxes = new ConcurrentBag<DnnUtils.DnnPrediction>();
        var output0 = inferenceResults[0].AsTensor<float>().ToDenseTensor();

        Parallel.For(0, _boxAndClassesDimension, i =>
        {
            var cx = output0[0, 0, i];
            var cy = output0[0, 1, i];
            var w = output0[0, 2, i];
            var h = output0[0, 3, i];

            float confidence = 0f;
            int classId = -1;
            // Argmax over activated scores with a strict comparison, so ties keep the lower class;
            // if every score is at most 0, classId stays -1 and confidence 0, which is only kept
            // when minConfidence is 0 or less.
            for (int c = 0; c < ClassCount; c++)
            {
                float v = TAct.Apply(output0[0, 4 + c, i]); // <-- call on TAct
                if (v > confidence)
                {
                    confidence = v;
                    classId = c;
                }
            }

            if (confidence < minConfidence)
                return;

            // Centre/size becomes corners clamped to the model input; e.g. cx 100, w 40 gives xmin
            // 80, xmax 120, still in padded, scaled input space rather than the original bitmap.
            var xmin = Math.Clamp((cx - (0.5f * w)), 0, _imgWidth);
            var ymin = Math.Clamp((cy - (0.5f * h)), 0, _imgHeight);
            var xmax = Math.Clamp((cx + (0.5f * w)), 0, _imgWidth);
            var ymax = Math.Clamp((cy + (0.5f * h)), 0, _imgHeight);

            // Without masks _maskChannels is 0, so this is an empty array.
            var maskWeights = new float[_maskChannels];
            for (int c = 0; c < _maskChannels; c++)
            {
                float v = output0[0, 4 + ClassCount + c, i];
                maskWeights[c] = v;
            }

            var prediction = new DnnUtils.DnnPrediction(classId, confidence)
            {
                Rectangle = System.Drawing.RectangleF.FromLTRB(xmin, ymin, xmax, ymax), MaskWeights = maskWeights
            };
            boxes.Add(prediction);
        });

        var finalBoxes = DnnUtils.NmsSuppress(boxes, _nmsIouThreshold);
        if (finalBoxes.Count == 0)
            return [];

        // if we're not using masks, or nothing was detected, just return them as is
        if (!_usingMask)
            return finalBoxes;

        var concurrentList = new ConcurrentBag<IModelProcessing.Prediction>();
        // Sequential labels for the case where UseClassLabeling is false; Interlocked.Increment
        // starts from 1 and subtracts 1, so labels start at 1 and follow completion order, not
        // confidence.
        var classId = 1;
        // Mask prototypes used by CropMask, with layout [1, channels, maskHeight, maskWidth].
        var output1 = inferenceResults[1].AsTensor<float>().ToDenseTensor();
        Parallel.For(0, finalBoxes.Count, c =>
        {
            var prediction = finalBoxes[c];
            var boxBox = prediction.Box;
            var segment = CropMask(output1, boxBox, prediction.Weights);
            var pixels = ExtractPixels(segment);

            // Boxes whose mask has no value above the ExtractPixels threshold are dropped.
            if (pixels.Count > 0)
            {
                // NOTICE: Custom Added Support for Class Label Indexes
                concurrentList.Add(new IModelProcessing.Prediction(
                    boxBox,
                    UseClassLabeling ? prediction.Label : Interlocked.Increment(ref classId) - 1,
                    prediction.Confidence) { PixelList = pixels });
            }
        });

        // Re-sorts by confidence because the bag returns items in arbitrary order.
        return concurrentList.OrderByDescending(p => p.Confidence).ToList();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Sigmoid(float value)
    {
        // e/(1+e) is the logistic function, giving values in 0..1.
        float e = MathF.Exp(value);
        return e / (1.0f + e);
    }

    // Helper: resample one mask coefficient channel into pre-padding image coordinate space
    // and sum them in one pass, writing the result into maskSum.
    private unsafe float[,] CropMask(DenseTensor<float> fullMask, IModelProcessing.Box box, IReadOnlyList<float> maskWeights)
    {
        // Box is already in model-input space, so its coordinates are used directly.
        var yi = (int)box.Ymin;
        // Truncating casts; e.g. Xmin 10.7 and Xmax 20.2 give xi 10, xl 20, a width of 10.
        var yl = (int)box.Ymax;
        var xi = (int)box.Xmin;
        var xl = (int)box.Xmax;

        var width = Math.Max(0, xl - xi);
        var height = Math.Max(0, yl - yi);
        // Indexed [x, y], matching how ExtractPixels reads it; a degenerate box yields an empty
        // array.
        var maskSum = new float[width, height];
        if (width == 0 || height == 0)
            return maskSum;

        // Precompute mask → maskImage scale for nearest-neighbour sampling, hoisting the divisions
        // out of the hot loops.
        var maskToImageY = (float)_maskHeight / (float)_imgHeight;
        // Nearest-neighbour scale from input pixels to mask cells; e.g. mask 160 over input 640 is
        // 0.25, so x 100 samples mask column 25.
        var maskToImageX = (float)_maskWidth / (float)_imgWidth;

        // Pins the contiguous row-major buffer so it can be indexed by raw offset; batch 0 means
        // offsets start at the channel.
        fixed (float* maskPtr = fullMask.Buffer.Span)
        {
            for (var y = yi; y < yl; ++y)
            {
                var onnxY8 = Math.Clamp((int)(y * maskToImageY), 0, _maskHeight - 1);
                for (var x = xi; x < xl; ++x)
                {
                    var onnxX8 = Math.Clamp((int)(x * maskToImageX), 0, _maskWidth - 1);

                    // Inlined channel sum over mask[t, Y8, X8].
                    // Stride between channels is _maskHeight * _maskWidth.
                    float v = 0;
                    for (var t = 0; t < maskWeights.Count; t++)
                    {
                        // Channel-major offset; e.g. with a 160x160 mask, t 2, Y 10, X 5 gives
                        // (2*160+10)*160+5 = 52805.
                        var idx = (t * _maskHeight + onnxY8) * _maskWidth + onnxX8;
                        v += maskPtr[idx] * maskWeights[t];
                    }

                    // Logistic turns the weighted sum into 0..1 so it can be compared with
                    // ExtractPixels' 0.2 threshold.
                    maskSum[x - xi, y - yi] = Sigmoid(v);
                }
            }
        }

        return maskSum;
    }

    // Iterate only within mask bounds using for instead foreach
    // Append pixels in batch
    private List<(int X, int Y)> ExtractPixels(float[,] maskSegment, float threshold = 0.2f)
    {
        var width = maskSegment.GetLength(0);
        var height = maskSegment.GetLength(1);

        // Allocate with an estimated capacity 
        // for better memory management and performance
        int estimatedCapacity = (int)(width * height * _ratio * _ratio);
        var pixelList = new List<(int, int)>(estimatedCapacity);

        int yP = 0;

        for (int yz = 0; yz < height; yz++)
        {
            // Each mask cell becomes the block between the previous boundary and (index+1)*ratio,
            // truncated; with ratio 1.5 cells 0,1,2 cover [0,1), [1,3), [3,4), and coordinates are
            // relative to the box's top-left corner.
            int yP2 = (int)((yz + 1) * _ratio);

            int xP = 0;
            for (int xz = 0; xz < width; xz++)
            {
                int xP2 = (int)((xz + 1) * _ratio);

                // Faster threshold check and batch appending
                // returns the mask at the coordinates (else 0)
                if (maskSegment[xz, yz] > threshold)
                {
                    for (int j = yP; j < yP2; j++)
                    {
                        for (int k = xP; k < xP2; k++)
                        {
                            pixelList.Add((k, j)); // Direct coordinate adding
                        }
                    }
                }

                xP = xP2;
            }

            yP = yP2;
        }

        return pixelList;
    }

    private DenseTensor<float> ImageToTensor(SkiaSharp.SKBitmap image)
    {
        if (image == null)
            throw new ArgumentNullException(nameof(image), "Input SKBitmap is null.");

        // The pixel buffer is read as 4 bytes per pixel in B,G,R,A order with rows packed back to
        // back.
        var ptr = image.GetPixels();
        if (ptr == IntPtr.Zero)
            throw new InvalidOperationException("SKBitmap has no pixel data.");

        unsafe
        {
            byte* pixelPtr = (byte*)ptr.ToPointer();
            for (int y = 0; y < image.Height; y++)
            {
                // Offsets by the letterbox padding, so the image sits centred in the tensor.
                int py = (int)(_padY + y);
                for (int x = 0; x < image.Width; x++)
                {
                    int px = (int)(_padX + x);

                    // Byte 0 goes to channel 2 and byte 2 to channel 0, so the tensor channels are
                    // R,G,B scaled to 0..1.
                    _tensor[0, 2, py, px] = pixelPtr[0] * (1f / 255f);
                    _tensor[0, 1, py, px] = pixelPtr[1] * (1f / 255f);
                    _tensor[0, 0, py, px] = pixelPtr[2] * (1f / 255f);

                    pixelPtr += 4; // skip A
                }
            }
        }

        return _tensor;
    }

    public Tensor<float> PreProcess(SkiaSharp.SKBitmap skBitmap)
    {
        _originalHeight = skBitmap.Height;
        _originalWidth = skBitmap.Width;
        // The larger of the two downscale factors keeps the whole image inside the input; e.g.
        // 1920x1080 into 640x640 gives max(3, 1.6875) = 3.
        _ratio = MathF.Max(_originalWidth / (float)_imgWidth, _originalHeight / (float)_imgHeight);
        var imageWidth = _imgWidth;
        var imageHeight = _imgHeight;

        // early leave if the image is good on its own
        if (_ratio <= 1)
        {
            // Images that already fit are copied unscaled at the top-left with no padding, and
            // later mask pixels are not rescaled.
            _ratio = 1;
            _padX = 0;
            _padY = 0;
            _tensor.Buffer.Span.Clear();
            return ImageToTensor(skBitmap);
        }

        // Continuing the example: 640x360 scaled, padX 0, padY 140.
        var scalingWidth = (int)(_originalWidth / _ratio);
        var scalingHeight = (int)(_originalHeight / _ratio);

        _padX = (imageWidth - scalingWidth) * 0.5f;
        _padY = (imageHeight - scalingHeight) * 0.5f;

        using var scaled = new SkiaSharp.SKBitmap(scalingWidth, scalingHeight, false);

        // On failure only a warning is logged and the scaled bitmap's current contents are still
        // used.
        if (!skBitmap.ScalePixels(scaled, SkiaSharp.SKSamplingOptions.Default))
            Logger.Warn($"SKBitmap scaling failed. width: {scalingWidth}, height: {scalingHeight}");

        // Clears stale pixels from a previous frame in the padding bands. The early-return path
        // above clears as well before writing.
        _tensor.Buffer.Span.Clear();

        return ImageToTensor(scaled);
    }

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
}
