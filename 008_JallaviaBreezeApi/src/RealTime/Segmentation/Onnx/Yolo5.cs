/*
 * Wraps a YOLOv5 model. PreProcess letterboxes the image: it scales by the smaller of the two
 * input/image ratios, centres the result and fills the rest with grey, storing the ratio and
 * padding. PostProcess reads candidates, drops those whose objectness or objectness times best
 * class score falls below minConfidence, and undoes the padding and scale. It then clamps each box
 * to the source image and runs non-maximum suppression at a fixed IoU.
 */
using System.Drawing;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Jallavia.Breeze.Api.RealTime.Segmentation.Onnx;
using SkiaSharp;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.ONNX;

/// <summary>
/// YOLOv5 export: NCHW RGB input scaled to 0..1 and letterboxed on grey; output [1, candidates, 5 + classes]
/// with cx, cy, w, h (input pixels), objectness and class scores. Boxes are mapped back to the source
/// image. Holds the letterbox of the last PreProcess, so one instance must not process two frames at once.
/// </summary>
public class Yolo5 : IModelProcessing
{
    /// <summary>
    /// The IoU threshold is fixed here rather than passed in as in Yolo4.
    /// </summary>
    private const float NmsIouThreshold = 0.45f;
    private readonly int _inputHeight;
    private readonly int _inputWidth;
    /// <summary>Index of the output to read: the last one where outputLayer is set, else the first.</summary>
    private readonly int _outputIndex;
    private float _ratio;
    private float _padX;
    private float _padY;
    private int _originalWidth;
    private int _originalHeight;

    public Yolo5(IReadOnlyDictionary<string, NodeMetadata> inputMetadata,
        IReadOnlyDictionary<string, NodeMetadata> outputMetadata, bool outputLayer)
    {
        var input = inputMetadata.First().Value;
        _inputHeight = input.Dimensions[^2];
        _inputWidth = input.Dimensions[^1];
        // With outputLayer set, the last output is read.
        _outputIndex = outputLayer ? outputMetadata.Count - 1 : 0;
    }

    public Tensor<float> PreProcess(SKBitmap image)
    {
        _originalWidth = image.Width;
        _originalHeight = image.Height;
        // For a 640x640 input and a 1280x720 image, the ratio is 0.5, the resized image 640x360,
        // padX 0 and padY 140.
        _ratio = Math.Min((float)_inputWidth / image.Width, (float)_inputHeight / image.Height);
        // Truncation can make a side shorter by up to a pixel, and Max keeps at least one pixel
        // for a very thin image.
        var width = Math.Max(1, (int)(image.Width * _ratio));
        var height = Math.Max(1, (int)(image.Height * _ratio));
        _padX = (_inputWidth - width) / 2f;
        _padY = (_inputHeight - height) / 2f;

        using var resized = image.Resize(new SKImageInfo(width, height), SKSamplingOptions.Default);
        var tensor = new DenseTensor<float>([1, 3, _inputHeight, _inputWidth]);
        // Grey 114/255 covers the padding bands that the loop below does not write.
        tensor.Fill(114 / 255f);
        // The pixel offsets are truncated to whole pixels, while _padX and _padY keep the fraction
        // for PostProcess.
        int offsetX = (int)_padX, offsetY = (int)_padY;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var pixel = resized.GetPixel(x, y);
                tensor[0, 0, y + offsetY, x + offsetX] = pixel.Red / 255f;
                tensor[0, 1, y + offsetY, x + offsetX] = pixel.Green / 255f;
                tensor[0, 2, y + offsetY, x + offsetX] = pixel.Blue / 255f;
            }
        }
        return tensor;
    }

    public IReadOnlyList<IModelProcessing.Prediction> PostProcess(DisposableNamedOnnxValue[] inferenceResults,
        float minConfidence, Util.Image.RtRectangle boundingBox)
    {
        var output = inferenceResults[_outputIndex].AsTensor<float>();
        var candidates = output.Dimensions[1];
        // For example, an 85-wide last dimension gives 80 classes.
        var classes = output.Dimensions[2] - 5;
        var boxes = new List<DnnUtils.DnnPrediction>();
        for (var i = 0; i < candidates; i++)
        {
            var objectness = output[0, i, 4];
            // Objectness alone is checked first so that weak candidates skip the class scan.
            if (objectness < minConfidence)
                continue;
            var label = 0;
            // Without class columns, best is 1, so the confidence equals objectness.
            var best = classes > 0 ? output[0, i, 5] : 1f;
            for (var c = 1; c < classes; c++)
            {
                if (output[0, i, 5 + c] > best)
                {
                    best = output[0, i, 5 + c];
                    label = c;
                }
            }

            // For example, objectness 0.8 and best 0.5 give 0.4, so the candidate is dropped at a
            // minimum of 0.5 even though its objectness passed.
            var confidence = objectness * best;
            if (confidence < minConfidence)
                continue;

            // These are the centre, width and height in input pixels; with the example above, cx
            // 320, w 100 gives left (320-50-0)/0.5 = 540, and cy 300, h 100 gives top
            // (300-50-140)/0.5 = 220.
            float cx = output[0, i, 0], cy = output[0, i, 1], w = output[0, i, 2], h = output[0, i, 3];
            boxes.Add(new DnnUtils.DnnPrediction(label, confidence)
            {
                Rectangle = RectangleF.FromLTRB(
                    Math.Clamp((cx - w / 2 - _padX) / _ratio, 0, _originalWidth),
                    Math.Clamp((cy - h / 2 - _padY) / _ratio, 0, _originalHeight),
                    Math.Clamp((cx + w / 2 - _padX) / _ratio, 0, _originalWidth),
                    Math.Clamp((cy + h / 2 - _padY) / _ratio, 0, _originalHeight))
            });
        }
        // Suppresses overlapping boxes at the fixed 0.45 IoU.
        return DnnUtils.NmsSuppress(boxes, NmsIouThreshold);
    }
}
