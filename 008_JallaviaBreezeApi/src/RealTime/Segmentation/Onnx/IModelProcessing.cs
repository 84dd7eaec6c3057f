/*
 * Declares the contract for a model wrapper that turns a bitmap into an input tensor and raw ONNX
 * outputs into predictions, together with the prediction and box records both steps share.
 */
using System;
using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Jallavia.Breeze.Api.Util.Image;
using SkiaSharp;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Onnx;

public interface IModelProcessing : IDisposable
{
    Tensor<float> PreProcess(SKBitmap image);
    IReadOnlyList<Prediction> PostProcess(DisposableNamedOnnxValue[] inferenceResults, float minConfidence, RtRectangle boundingBox);
    /// <summary>
    /// Dispose defaults to doing nothing, so implementers that hold no resources need not write
    /// one.
    /// </summary>
    void IDisposable.Dispose() {}
    
    public record Prediction
    {
        public Prediction()
        {
        }

        public Prediction(Box box, int label, float confidence) : this()
        {
            Box = box;
            Label = label;
            Confidence = confidence;
        }

        public Box Box { get; init; }

        public int Label { get; init; }

        public float Confidence { get; init; }

        /// <summary>
        /// Weights and PixelList are not set by the three-argument constructor and stay null unless
        /// an initializer supplies them.
        /// </summary>
        public float[] Weights { get; init; }

        public List<(int x, int y)> PixelList { get; init; }
    }

    /// <summary>
    /// Derived values follow from the corners: Box(10, 20, 50, 40) has Width 40, Height 20, XCenter
    /// 30, YCenter 30 and Area 800.
    /// </summary>
    public record Box(float Xmin, float Ymin, float Xmax, float Ymax)
    {
        public float XCenter => Xmin + Width / 2;

        public float YCenter => Ymin + Height / 2;

        public float Width => Xmax - Xmin;

        public float Height => Ymax - Ymin;

        public float Area => Width * Height;
    }
}
