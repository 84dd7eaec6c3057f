/*
 * Wraps a YOLOv4 model in two steps. PreProcess records the source size and stretches the image to
 * the model's input size. PostProcess then scales the relative boxes by that recorded size, so it
 * must follow PreProcess for the same image. Each candidate keeps its best class, candidates below
 * minConfidence are dropped, and the rest go through non-maximum suppression with the IoU
 * threshold given to the constructor.
 */
using System.Drawing;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Jallavia.Breeze.Api.RealTime.Segmentation.Onnx;
using SkiaSharp;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.ONNX;

/// <summary>
/// YOLOv4 export with decoded outputs: "boxes" [1, candidates, 1, 4] as x1, y1, x2, y2 relative to the image
/// (0..1) and "confs" [1, candidates, classes]. The input is NCHW RGB scaled to 0..1, resized to the model size
/// without letterbox, so boxes scale straight back to the source image.
/// </summary>
public class Yolo4 : IModelProcessing
{
    private readonly float _iouThreshold;
    private readonly int _inputHeight;
    private readonly int _inputWidth;
    private readonly int _boxesIndex;
    private int _originalWidth;
    private int _originalHeight;

    public Yolo4(IReadOnlyDictionary<string, NodeMetadata> outputMetadata, float iouThreshold,
        IReadOnlyDictionary<string, NodeMetadata> inputMetadata)
    {
        var input = inputMetadata.First().Value;
        // In NCHW the last two input dimensions are height and width.
        _inputHeight = input.Dimensions[^2];
        _inputWidth = input.Dimensions[^1];
        _iouThreshold = iouThreshold;
        // The boxes output is the one ending in 4 coordinates; the other holds the class confidences.
        _boxesIndex = outputMetadata.Values.Select((m, i) => (m, i)).FirstOrDefault(x => x.m.Dimensions[^1] == 4).i;
    }

    public Tensor<float> PreProcess(SKBitmap image)
    {
        // Stored for PostProcess, which has no other way to get the source size.
        _originalWidth = image.Width;
        _originalHeight = image.Height;
        // The image is stretched to the input size, and its aspect ratio is not kept.
        using var resized = image.Resize(new SKImageInfo(_inputWidth, _inputHeight), SKSamplingOptions.Default);
        var tensor = new DenseTensor<float>([1, 3, _inputHeight, _inputWidth]);
        for (var y = 0; y < _inputHeight; y++)
        {
            for (var x = 0; x < _inputWidth; x++)
            {
                var pixel = resized.GetPixel(x, y);
                // Channels go in R, G, B order, each divided by 255; a value of 255 gives 1.0.
                tensor[0, 0, y, x] = pixel.Red / 255f;
                tensor[0, 1, y, x] = pixel.Green / 255f;
                tensor[0, 2, y, x] = pixel.Blue / 255f;
            }
        }
        return tensor;
    }

    public IReadOnlyList<IModelProcessing.Prediction> PostProcess(DisposableNamedOnnxValue[] inferenceResults,
        float minConfidence, Util.Image.RtRectangle boundingBox)
    {
        var boxes = inferenceResults[_boxesIndex].AsTensor<float>();
        // The confidences are the other of the two outputs. If no output ends in 4, _boxesIndex
        // defaults to 0.
        var confs = inferenceResults[1 - _boxesIndex].AsTensor<float>();
        var candidates = confs.Dimensions[1];
        var classes = confs.Dimensions[2];
        // The flattened [1, candidates, 1, 4] array puts candidate i's x1, y1, x2, y2 at i*4
        // through i*4+3.
        var flatBoxes = boxes.ToArray();
        var predictions = new List<DnnUtils.DnnPrediction>();
        for (var i = 0; i < candidates; i++)
        {
            var label = 0;
            var confidence = confs[0, i, 0];
            // Takes the arg-max over classes; on a tie the lower class index stays.
            for (var c = 1; c < classes; c++)
            {
                if (confs[0, i, c] > confidence)
                {
                    confidence = confs[0, i, c];
                    label = c;
                }
            }
            // Only candidates strictly below minConfidence are skipped, so one equal to it is
            // kept.
            if (confidence < minConfidence)
                continue;

            // Relative coordinates are multiplied by the source size and clamped to it; for a
            // 640-wide image, x1 0.25 gives 160 and x2 1.1 gives 704, clamped to 640.
            predictions.Add(new DnnUtils.DnnPrediction(label, confidence)
            {
                Rectangle = RectangleF.FromLTRB(
                    Math.Clamp(flatBoxes[i * 4] * _originalWidth, 0, _originalWidth),
                    Math.Clamp(flatBoxes[i * 4 + 1] * _originalHeight, 0, _originalHeight),
                    Math.Clamp(flatBoxes[i * 4 + 2] * _originalWidth, 0, _originalWidth),
                    Math.Clamp(flatBoxes[i * 4 + 3] * _originalHeight, 0, _originalHeight))
            });
        }
        // Overlapping boxes are reduced using the threshold given to the constructor.
        return DnnUtils.NmsSuppress(predictions, _iouThreshold);
    }
}
