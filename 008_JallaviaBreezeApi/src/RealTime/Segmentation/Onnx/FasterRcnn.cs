/*
 * Prepares a bitmap as a normalised, centre-padded float tensor for an ONNX Faster R-CNN style
 * detector, then turns the detector's box, class and score outputs back into predictions in the
 * original image's pixels. The constructor reads the model's input shape once. PreProcess stores
 * the original size, scale and padding in fields that PostProcess later reads. So PreProcess must
 * run on an image before PostProcess handles that image's results, and one instance cannot
 * interleave images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Jallavia.Breeze.Api.Util.Image;
using SkiaSharp;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Onnx;

/// <summary>
/// Modelwrapper for FasterRcnn.
/// </summary>
public class FasterRcnn : IModelProcessing
{
    /// <summary>
    /// When true, pixels are scaled to 0–1 and normalised by _mean and _std. When false, only a
    /// per-channel mean is subtracted from the 0–255 values.
    /// </summary>
    private readonly bool _scaleTo1And0;
    private readonly float[] _std = [0.229f, 0.224f, 0.225f];
    private readonly float[] _mean;
    private const float scaleTo1And0Op = 1.0f / 255.0f;
    /// <summary>
    /// _scaleWidth through _paddingTop are written by PreProcess and read by PostProcess to undo
    /// the resize and padding.
    /// </summary>
    private float _scaleWidth;
    private float _scaleHeight;
    private int _originalWidth;
    private int _originalHeight;
    private int _paddingLeft;
    private int _paddingTop;
    private readonly bool _isBatched;

    private readonly int _inputWidth;
    private readonly int _inputHeight;

    /// <summary>
    /// Only the first input's metadata is used, and a rank above three is taken to mean a leading
    /// batch axis. isWidthHeightOrder picks which of the last two dimensions holds the width.
    /// </summary>
    public FasterRcnn(IReadOnlyDictionary<string, NodeMetadata> inputMetaDataDictionary, bool isWidthHeightOrder, bool scaleTo1And0)
    {
        _scaleTo1And0 = scaleTo1And0;
        var inputMetaData = inputMetaDataDictionary.First().Value;
        _isBatched = inputMetaData.Dimensions.Length > 3;

        if (isWidthHeightOrder)
        {
            _inputWidth = inputMetaData.Dimensions[^2];
            _inputHeight = inputMetaData.Dimensions[^1];
        }
        else
        {
            _inputWidth = inputMetaData.Dimensions[^1];
            _inputHeight = inputMetaData.Dimensions[^2];
        }

        // In the 0–255 path, _mean[0] is subtracted from blue and _mean[2] from red.
        _mean = scaleTo1And0 ? [0.485f, 0.456f, 0.406f] : [102.9801f, 115.9465f, 122.7717f];
    }

    /// <summary>
    /// Boxes arrive as flat groups of four values, xmin, ymin, xmax, ymax, in padded-input pixels;
    /// classes and scores hold one entry per box.
    /// </summary>
    public IReadOnlyList<IModelProcessing.Prediction> PostProcess(DisposableNamedOnnxValue[] inferenceResults,
        float minConfidence, RtRectangle boundingBox)
    {
        var pred_boxes = inferenceResults[0].AsEnumerable<float>().ToArray();
        var pred_classes = inferenceResults[1].AsEnumerable<long>().ToArray();
        var scores = inferenceResults[2].AsEnumerable<float>().ToArray();
        
        var imagePredictions = new List<IModelProcessing.Prediction>();
        // Steps through whole groups of four, so a trailing group of fewer than four values is
        // skipped. j indexes the matching class and score.
        for (var i = 0; i <= pred_boxes.Length - 4; i += 4)
        {
            var j = i / 4;
            if (scores[j] < minConfidence) continue;
            
            // Taking off the centring padding and dividing by the scale maps back to original
            // pixels, for example 400 / 0.5 = 800,
            // then clamps to the image bounds.
            imagePredictions.Add(
                new IModelProcessing.Prediction(
                    new IModelProcessing.Box(
                        Xmin: System.MathF.Max((pred_boxes[i] - _paddingLeft) / _scaleWidth, 0),
                        Ymin: System.MathF.Max((pred_boxes[i + 1] - _paddingTop) / _scaleHeight, 0),
                        Xmax: System.MathF.Min((pred_boxes[i + 2] - _paddingLeft) / _scaleWidth, _originalWidth),
                        Ymax: System.MathF.Min((pred_boxes[i + 3] - _paddingTop) / _scaleHeight, _originalHeight)),
                    label: (int)pred_classes[j],
                    confidence: scores[j]));
        }
        return imagePredictions;
    }


    public Tensor<float> PreProcess(SKBitmap bitmap)
    {
        _originalWidth = bitmap.Width;
        _originalHeight = bitmap.Height;

        int resizedHeight;
        int resizedWidth;
        int paddedHeight;
        int paddedWidth;
        // The fixed-size path runs only when both dimensions are positive; otherwise the size is
        // derived from the image.
        if (_inputHeight > 0 && _inputWidth > 0)
        {
            paddedWidth = _inputWidth;
            paddedHeight = _inputHeight;
            // Width and height are stretched independently to fill the input, so any padding comes
            // only from integer truncation of the resized size.
            _scaleWidth = (float)paddedWidth / _originalWidth;
            _scaleHeight = (float)paddedHeight / _originalHeight;
            resizedWidth = (int)(_originalWidth * _scaleWidth);
            resizedHeight = (int)(_originalHeight * _scaleHeight);
        }
        else
        {
            // Scales the shorter side to 800 and rounds each padded side up to a multiple of 32.
            // For 1600x1200 the scale is about 0.667, giving 1066x800 resized and 1088x800 padded.
            _scaleWidth = _scaleHeight = 800f / System.MathF.Min(_originalWidth, _originalHeight);
            resizedWidth = (int)(_scaleWidth * _originalWidth);
            resizedHeight = (int)(_scaleHeight * _originalHeight);
            paddedWidth = (int)(Math.Ceiling(resizedWidth / 32f) * 32.0);
            paddedHeight = (int)(Math.Ceiling(resizedHeight / 32f) * 32.0);
        }
        
        int[] dimensions = [3, paddedHeight, paddedWidth];
        if (_isBatched)
            dimensions = dimensions.Prepend(1).ToArray();
        
        using var image = new SKBitmap(resizedWidth, resizedHeight);
        bitmap.ScalePixels(image, SKSamplingOptions.Default);
        
        var tensor = new DenseTensor<float>(dimensions);
        // The zero fill leaves the padding and any skipped pixels at zero.
        tensor.Fill(0f);
        // Padding is split evenly, with an odd leftover pixel going to the right or bottom. In the
        // 1088-wide example, left padding is (1088 - 1066) / 2 = 11.
        var paddingTop = _paddingTop = (paddedHeight - image.Height) / 2;
        var paddingLeft = _paddingLeft = (paddedWidth - image.Width) / 2;
        for (var y = 0; y < image.Height; y++)
        {
            for (var x = 0; x < image.Width; x++)
            {
                var color = image.GetPixel(x, y);
                // Fully transparent pixels are left at zero.
                if (color.Alpha <= 0) continue;

                var coordinateRight = x + paddingLeft;
                var coordinateDown = y + paddingTop;

                float red, green, blue;
                if (_scaleTo1And0)
                {
                    red = (color.Red * scaleTo1And0Op - _mean[0]) / _std[0];
                    green = (color.Green * scaleTo1And0Op - _mean[1]) / _std[1];
                    blue = (color.Blue * scaleTo1And0Op - _mean[2]) / _std[2];
                }
                else
                {
                    blue = color.Blue - _mean[0];
                    green = color.Green - _mean[1];
                    red = color.Red - _mean[2];
                }

                // Batched tensors receive red, green and blue at channel indices 0 to 2; unbatched
                // ones receive blue, green and red.
                if (_isBatched)
                {
                    tensor[0,0,coordinateDown,coordinateRight] = red;
                    tensor[0,1,coordinateDown,coordinateRight] = green;
                    tensor[0,2,coordinateDown,coordinateRight] = blue;
                }
                else
                {
                    tensor[0,coordinateDown,coordinateRight] = blue;
                    tensor[1,coordinateDown,coordinateRight] = green;
                    tensor[2,coordinateDown,coordinateRight] = red;
                }
            }
        }
        return tensor;
    }
}
