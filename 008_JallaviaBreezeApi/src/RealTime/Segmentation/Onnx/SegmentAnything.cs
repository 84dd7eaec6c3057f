/*
 * Runs the decoder half of a segmentation model and turns its masks into per-region predictions.
 * PreProcess resizes a bitmap into a square planar float tensor and records the original size both
 * in fields and as the "orig_im_size" decoder input. PostProcess then takes an encoder's outputs,
 * adds the first one as "image_embeddings" to the shared input list, and runs the decoder. It
 * scales every returned mask up to the original size and splits it into connected pixel regions,
 * one prediction per region. PostProcess depends on the state PreProcess leaves behind, so
 * PreProcess must run first for the same image.
 */
using Jallavia.Breeze.Api.RealTime.Segmentation.Onnx;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using SkiaSharp;
using Jallavia.Breeze.Api.Util.Image;
using Point = OpenCvSharp.Point;
using static Jallavia.Breeze.Api.RealTime.Segmentation.ONNX.ImageUtility;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.ONNX;

public partial class SegmentAnything : IModelProcessing, IDisposable
{
    /// <summary>
    /// Loaded once in the constructor; Dispose releases it and sets it to null.
    /// </summary>
    private InferenceSession _decoder;
    /// <summary>
    /// Set through GetPixelsResized's out parameters; PostProcess uses this pair as the output mask
    /// size.
    /// </summary>
    private int _oldWidth;
    private int _oldHeight;
    /// <summary>
    /// Longer side scaled to _sideLength with rounding, computed in PreProcess by
    /// GetResizedDimensions.
    /// </summary>
    private int _newWidth;
    private int _newHeight;


    // Predefined parameters
    private float stabilityScoreOffset = 1.0f;
    /// <summary>
    /// Both thresholds are handed to MaskData.Filter in _process_batch.
    /// </summary>
    private float predIouThresh = 0.88f;
    private float stabilityScoreThresh = 0.95f;
    /// <summary>
    /// Decoder inputs looked up by name: the fixed entries from InitList, plus "orig_im_size" and
    /// "image_embeddings", which are removed and re-added on each call so every name appears once.
    /// </summary>
    private readonly List<NamedOnnxValue> _inputList = new();
    private readonly int _sideLength;

    /// <summary>
    /// The decoder is loaded before InitList fills the fixed inputs; _sideLength defaults to 1024
    /// and sets the square tensor size.
    /// </summary>
    public SegmentAnything (string decoderPath, int sideLength = 1024)
    {
        _sideLength = sideLength;
        _decoder = new(decoderPath);
        InitList();
    }

    public Tensor<float> PreProcess (SKBitmap image)
    {
        // The loop below reads this buffer as 3 bytes per pixel across _sideLength × _sideLength
        // pixels, so it must hold at least 3 × _sideLength² bytes.
        byte[] resizedImage = GetPixelsResized(image, _sideLength, out _oldWidth, out _oldHeight);

        // Calculate new size and padding.
        float[] floatResizedImage = new float[_sideLength * _sideLength * 3];

        GetResizedDimensions(_oldWidth, _oldHeight, _sideLength, out _newWidth, out _newHeight);

        // Unpack image pixels into the array.
        int imgSize = _sideLength * _sideLength;
        // j walks pixels in row-major order, so it always equals idx; a pixel's bytes start at j *
        // 3.
        int j = 0; // Index into original single-band array.
        for(int i = 0; i < _sideLength; i++)
        {
            for(int k = 0; k < _sideLength; k++)
            {
                // The three indices address the same pixel in three consecutive planes, e.g. side
                // 1024, imgSize 1048576, pixel (i=1, k=2): 1026, 1049602 and 2098178.
                int idx = (i * _sideLength) + k;
                int idxWithImgSize = (imgSize + (i * _sideLength)) + k;
                int idxWith2ImgSize = ((2 * imgSize) + (i * _sideLength)) + k;
                // Byte offsets 2, 1, 0 go to planes 0, 1, 2, reversing each pixel's byte order as
                // it becomes planar.
                floatResizedImage[idx] = resizedImage[(j * 3) + 2];
                floatResizedImage[idxWithImgSize] = resizedImage[(j * 3) + 1];
                floatResizedImage[idxWith2ImgSize] = resizedImage[j * 3];
                j++;
            }
        }

        // Removing the previous entry stops repeated PreProcess calls from piling up duplicate
        // "orig_im_size" inputs.
        int origImSize = _inputList.FindIndex(x => x.Name == "orig_im_size");
        if(origImSize != -1)
        {
            _inputList.RemoveAt(origImSize);
        }

        // Shape [2], holding height first and then width.
        DenseTensor<float> orig_im_size_tensor = new DenseTensor<float>(new[] { (float)_oldHeight, _oldWidth },
                                                                  new[] { 2 });
        _inputList.Add(NamedOnnxValue.CreateFromTensor("orig_im_size", orig_im_size_tensor));

        // Layout is [batch 1, 3 channel planes, rows, columns].
        return new DenseTensor<float>(floatResizedImage, [1, 3, _sideLength, _sideLength], false);
    }

    /// <summary>
    /// minConfidence is applied twice: to each mask's IoU prediction, and as the per-pixel cutoff
    /// when splitting a mask into regions.
    /// </summary>
    public IReadOnlyList<IModelProcessing.Prediction> PostProcess (DisposableNamedOnnxValue[] encodedImageResults,
                                                                   float minConfidence,
                                                                   RtRectangle boundingBox)
    {
        // Drag in the extra inputs
        SetImageInputs(encodedImageResults.First().AsTensor<float>());
        // Now run the model
        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = _decoder.Run(_inputList);
        // Indexed [0, mask, row, column]; dimension 1 is the mask count.
        Tensor<float> maskInput = results.First(x => x.Name == "masks").AsTensor<float>();

        // Confidences are the values associated with statement.
        // We only look for confidences above a threshold however
        List<float> confidence = results.First(x => x.Name == "iou_predictions").AsTensor<float>().ToList();

        // First, scale the masks up to the original image shape.
        int height = _oldHeight;
        int width = _oldWidth;

        // Only batch element 0 is read; dimension 1 is looped as the mask count.
        int batchSize = maskInput.Dimensions[1];
        int logitHeight = maskInput.Dimensions[2];
        int logitWidth = maskInput.Dimensions[3];

        // Iterate over the batches and process each one
        var logitImages = new float[batchSize, height, width];
        for(int b = 0; b < batchSize; b++)
        {
            // Extract the logit for the current batch
            float[] logit = new float[logitHeight * logitWidth];

            // Copies mask b into a row-major flat array, the layout ResizeMask expects.
            for(int h = 0; h < logitHeight; h++)
            {
                for(int w = 0; w < logitWidth; w++)
                {
                    logit[(h * logitWidth) + w] = maskInput[0, b, h, w];
                }
            }

            // Resize the logit to the desired output size
            var resizedLogit = ResizeMask(logit, logitHeight, logitWidth, height, width);

            // Assign the resized mask back to the logitImages array
            for(int y = 0; y < height; y++)
            {
                for(int x = 0; x < width; x++)
                {
                    logitImages[b, y, x] = resizedLogit[(y * width) + x];
                }
            }
        }

        List<IModelProcessing.Prediction> predictions = new ();

        for(int i = 0; i < batchSize; i++)
        {
            // Find confidences above a threshold (0 means all)
            if(confidence[i] >= minConfidence)
            {
                // Only masks that pass the confidence test are copied out of logitImages.
                var mask = new float[height, width];
                for(int h = 0; h < height; h++)
                {
                    for(int w = 0; w < width; w++)
                    {
                        mask[h, w] = logitImages[i, h, w];
                    }
                }

                // A threshold of 0 keeps only pixels whose value is strictly above 0.
                Dictionary<int, List<(int X, int Y)>> labeledMask = LabelConnectedComponents(mask, minConfidence);
                foreach(KeyValuePair<int, List<(int X, int Y)>> kvp in labeledMask)
                {
                    List<(int X, int Y)> points = kvp.Value;
                    // The bounding box spans the region's extreme column and row.
                    int minX = points.Min(p => p.X);
                    int minY = points.Min(p => p.Y);
                    int maxX = points.Max(p => p.X);
                    int maxY = points.Max(p => p.Y);

                    // The box's width and height are max minus min, so a one-pixel region gives a
                    // 0×0 box; the mask index i and its IoU score go along.
                    var iprediction = new IModelProcessing.Prediction(new(minX, minY, maxX - minX, maxY - minY),
                                                                      i,
                                                                      confidence[i])
                    {
                        PixelList = points
                    };
                    predictions.Add(iprediction);
                }
            }
        }

        // Empty when no mask passes minConfidence or no pixel exceeds it.
        return predictions;
    }

    /// <summary>
    ///     Process the batch of points and input images.
    /// </summary>
    private MaskData _process_batch (List<Object>      points,
                                     int               cropImgWid,
                                     int               cropImgHei,
                                     List<int>         cropBox,
                                     int               orgImgWid,
                                     int               orgImgHei)
    {
        // Every element of points must be a PointPromotion[]; any other item makes points_i null
        // and the Length access throws.
        var allData = new MaskData();
        foreach(object item in points)
        {
            var points_i = item as PointPromotion[];
            for(int i = 0; i < points_i.Length; i++)
            {
                MaskData data_i = DecodeMask(points_i[i], cropImgWid, cropImgHei);
                // Stability is filled before Filter, which receives the stability threshold along
                // with the IoU threshold.
                data_i.Stability = CalculateStabilityScore(data_i.Mask, stabilityScoreOffset).ToList();
                data_i.Filter(predIouThresh, stabilityScoreThresh);
                allData.Cat(data_i);
            }
        }

        // Boxes are derived once, after every point's data has been merged.
        allData.Box = allData.BatchedMaskToBox().ToList();
        return allData;
    }

    private MaskData DecodeMask (PointPromotion point,
                                 int            width,
                                 int            height)
    {
        // Decode a single mask from a point promotion.
        return new MaskData(); // Placeholder initialization
    }

    private List<float> CalculateStabilityScore (float[] mask, float stabilityScoreOffset)
    {
        return new List<float>();
    }

    // Nearest-neighbour resizing of a mask
    private float[] ResizeMask (float[] mask, int maskHeight, int maskWidth, int targetHeight, int targetWidth)
    {
        // Each target pixel takes the source pixel at its truncated scaled position.
        var resizedMask = new float[targetHeight * targetWidth];

        // E.g. 256 → 1024 gives a ratio of 0.25, so x = 1023 maps to 255.75, truncated to 255,
        // which stays inside the source.
        float xRatio = (float)maskWidth / targetWidth;
        float yRatio = (float)maskHeight / targetHeight;

        for(int y = 0; y < targetHeight; y++)
        {
            for(int x = 0; x < targetWidth; x++)
            {
                // Calculate corresponding position in the original mask
                int originalX = (int)(x * xRatio);
                int originalY = (int)(y * yRatio);

                // Assign the original pixel value to the resized pixel
                resizedMask[(y * targetWidth) + x] = mask[(originalY * maskWidth) + originalX];
            }
        }

        return resizedMask;
    }

    /// <summary>
    /// Finds 4-connected regions of pixels strictly above the threshold by flood fill with an
    /// explicit stack. Labels are consecutive from 1, and points are stored as (X = column, Y =
    /// row).
    /// </summary>
    private Dictionary<int, List<(int X, int Y)>> LabelConnectedComponents (float[,] mask, float threshold)
    {
        int rows = mask.GetLength(0);
        int cols = mask.GetLength(1);
        var labeledMask = new int[rows, cols];
        int currentLabel = 1;
        var labels = new Dictionary<int, List<(int X, int Y)>>();

        // Iterate through each pixel in the mask
        for(int i = 0; i < rows; i++)
        {
            for(int j = 0; j < cols; j++)
            {
                // If the pixel is above the threshold and has not been labeled yet
                if(mask[i, j] > threshold && labeledMask[i, j] == 0)
                {
                    // Perform a flood fill to label the connected component
                    var stackForFlood = new Stack<(int X, int Y)>();
                    // The stack holds (column, row), the reverse of the mask's [row, column]
                    // indexing.
                    stackForFlood.Push((j, i));
                    labels[currentLabel] = new List<(int X, int Y)>();

                    // Neighbours are pushed without checks, so out-of-range or repeated entries
                    // are discarded when popped.
                    while(stackForFlood.Count > 0)
                    {
                        (int X, int Y) pixel = stackForFlood.Pop();
                        int x = pixel.X;
                        int y = pixel.Y;

                        // Check if the pixel is within bounds and not already labeled and above the threshold
                        if(x >= 0 &&
                           y >= 0 &&
                           x < cols &&
                           y < rows &&
                           mask[y, x] > threshold &&
                           labeledMask[y, x] <= 0)
                        {
                            // Label the pixel
                            labeledMask[y, x] = currentLabel;
                            labels[currentLabel].Add((x, y));

                            // Push the neighboring pixels onto the stack
                            stackForFlood.Push((x - 1, y));
                            stackForFlood.Push((x + 1, y));
                            stackForFlood.Push((x, y - 1));
                            stackForFlood.Push((x, y + 1));
                        }
                    }

                    // The label advances only after a new region has been seeded and filled.
                    currentLabel++; // Move to the next label
                }
            }
        }

        return labels; // Return the labeled components
    }

    public void Dispose()
    {
        // A second call does nothing, because ?. skips the null field.
        _decoder?.Dispose();
        _decoder = null;
    }

    /// <summary>
    /// Adds zero-filled tensors shaped [1,1,2], [1,1], [1,1,256,256] and [1], once at construction;
    /// the shown code never replaces them.
    /// </summary>
    private void InitList()
    {
        DenseTensor<float> points = new DenseTensor<float>(new float[1 * 1 * 2], new[] { 1, 1, 2 });
        _inputList.Add(NamedOnnxValue.CreateFromTensor("point_coords", points));

        DenseTensor<float> labels = new DenseTensor<float>(new float[1], new[] { 1, 1 });
        _inputList.Add(NamedOnnxValue.CreateFromTensor("point_labels", labels));

        DenseTensor<float> maskInput = new DenseTensor<float>(new float[1 * 1 * 256 * 256], new[] { 1, 1, 256, 256 });
        _inputList.Add(NamedOnnxValue.CreateFromTensor("mask_input", maskInput));

        DenseTensor<float> hasMask = new DenseTensor<float>(new float[1], new[] { 1 });
        _inputList.Add(NamedOnnxValue.CreateFromTensor("has_mask_input", hasMask));
    }

    /// <summary>
    /// Replaces any earlier embedding by name, so each PostProcess call feeds exactly one.
    /// </summary>
    private void SetImageInputs (Tensor<float> imageEmbedding)
    {
        int test = _inputList.FindIndex(x => x.Name == "image_embeddings");
        if(test != -1)
        {
            _inputList.RemoveAt(test);
        }

        _inputList.Add(NamedOnnxValue.CreateFromTensor("image_embeddings", imageEmbedding));
    }

    /// <summary>
    /// Scales the longer side to sideLength and rounds half up, e.g. 1000×750 at 1024 gives scale
    /// 1.024, so 1024×768.
    /// </summary>
    private static void GetResizedDimensions (int width, int height, int sideLength, out int newWidth, out int newHeight)
    {
        double scale = sideLength * 1.0 / Math.Max(width, height);
        newHeight = (int)(height * scale + 0.5);
        newWidth = (int)(width * scale + 0.5);
    }
}
