/*
 * Letterboxes a bitmap into a 1x3x416x416 tensor and decodes three outputs, where the third is a
 * flat list of index triples that pick a confidence and a box from the first two.
 */
using Microsoft.ML.OnnxRuntime.Tensors;
using Jallavia.Breeze.Api.RealTime.Segmentation.Onnx;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.ONNX;

public class Yolo3 : IModelProcessing
{
    public Tensor<float> PreProcess(SkiaSharp.SKBitmap bitmap)
    {
        // Resize image
        int width = bitmap.Width;
        int height = bitmap.Height;

        // Calculate the middle ratio scale
        float rx = (float)416 / width;
        float ry = (float)416 / height;
        // The smaller scale fits both sides; e.g. 832x416 gives r 0.5, a 416x208 image and a
        // vertical pad of 104.
        float r = Math.Min(rx, ry);

        // Resize based ono calculated scale
        int resizedWidth = (int)(width * r);
        int resizedHeight = (int)(height * r);

        // Calculate new position in order to place image in padded middle
        int newPaddedPositionX = (416 - resizedWidth) / 2;
        int newPaddedPositionY = (416 - resizedHeight) / 2;

        using var resized = new SkiaSharp.SKBitmap(resizedWidth, resizedHeight, false);
        bitmap.ScalePixels(resized, SkiaSharp.SKSamplingOptions.Default);
        if (!bitmap.ScalePixels(resized, SkiaSharp.SKSamplingOptions.Default))
            Logger.Warn($"SKBitmap scaling failed. width: {resizedWidth}, height: {resizedHeight}");

        // Create multiple array of size 416x416 with 3 channels (RGB), and initialize values to 0.5
        Tensor<float> input = new DenseTensor<float>(new[] { 1, 3, 416, 416 });
        var mean = (float)(SkiaSharp.SKColors.Gray.Blue & SkiaSharp.SKColors.Gray.Red & SkiaSharp.SKColors.Gray.Green);
        // Every tensor cell starts at this gray-derived value, which remains in the padding bands
        // not covered by the resized image.
        input.Fill(mean / 255.0f);

        // Populate the input tensor with pixel values of the resized image, starting at newPaddedPosition
        for (int y = 0; y < resized.Height; y++)
        {
            for (int x = 0; x < resized.Width; x++)
            {
                // Get pixel from the scaled image
                var pixel = resized.GetPixel(x, y);

                // Which pixel position x and y
                int tX = x + newPaddedPositionX;
                int w = y + newPaddedPositionY;

                // Channels are written in blue, green, red order, scaled to 0..1.
                input[0, 0, w, tX] = pixel.Blue / 255.0f;
                input[0, 1, w, tX] = pixel.Green / 255.0f;
                input[0, 2, w, tX] = pixel.Red / 255.0f;
            }
        }

        return input;
    }

    public IReadOnlyList<IModelProcessing.Prediction> PostProcess(Microsoft.ML.OnnxRuntime.DisposableNamedOnnxValue[] inferenceResults,
        float minConfidence, Util.Image.RtRectangle boundingBox)
    {
        var output001 = inferenceResults[0].AsTensor<float>();
        var output002 = inferenceResults[1].AsTensor<float>();
        var output003 = inferenceResults[2].AsTensor<int>().ToArray();

        var predictions = new List<IModelProcessing.Prediction>();

        // Each triple is (first index, class, box index): the class comes from the middle element
        // and the box row from the last.
        for (int i = 0; i < output003.Length; i += 3)
        {
            var conf = output002[output003[i], output003[i + 1], output003[i + 2]];

            // Indices below the threshold are skipped; nothing here suppresses overlaps.
            if (conf < minConfidence)
                continue;

            var label = output003[i + 1];
            predictions.Add(new IModelProcessing.Prediction
            {
                Box = new IModelProcessing.Box(output001[output003[i], output003[i + 2], 1],
                    output001[output003[i], output003[i + 2], 0],
                    output001[output003[i], output003[i + 2], 3],
                    output001[output003[i], output003[i + 2], 2]),
                Label = label,
                Confidence = conf
            });
        }

        return predictions;
    }

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
}
