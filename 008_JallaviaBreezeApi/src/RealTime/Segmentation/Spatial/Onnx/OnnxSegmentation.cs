/*
 * Runs an ONNX detection or segmentation model on each frame region and turns its predictions into
 * spatial objects. Init reads the parameters, opens the model in an InferenceSession and picks the
 * IModelProcessing that matches the model type and task. Perform then builds an RGB image of the
 * base area's bounding box, either by colouring a factor of the analysis or by normalizing the
 * histogram of the reference or raw frames. The image goes through PreProcess, the session and
 * PostProcess. Predictions that carry pixel masks become identified areas; otherwise they stay
 * labelled rectangles, or the area outside them is segmented. CleanUp releases the session,
 * options, processing and the extra matrix that Init and Perform created.
 */
using Microsoft.ML.OnnxRuntime;
using NLog;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.ML;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Model;
using Jallavia.Breeze.Api.RealTime.Segmentation.Onnx;
using Jallavia.Breeze.Api.RealTime.Segmentation.ONNX;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Raw;
using static Jallavia.Breeze.Api.Util.Image.RtObjectIdentificationHelper;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImageWriter = Jallavia.Breeze.Api.Util.Raw.ImageWriter;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.Onnx;

/// <summary>
/// Segmentation function whose objects come from an ONNX model instead of thresholds on the signal.
/// </summary>
public class OnnxSegmentation : AbstractHolderSegmentation
{
    /// <summary>
    /// Runs on every mask-based result in Perform, after the objects are analysed and before they
    /// are sorted.
    /// </summary>
    private readonly OpenlappingHandler _openlappingHandler = new();

    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Factory entry that creates this function from its info under the name "OnnxSegmentation".
    /// </summary>
    public class Info : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new OnnxSegmentation(this);
        }

        public override string Name => "OnnxSegmentation";
    }

    private readonly FileParameter _selectedFile;
    private readonly NumberParameter _requiredConfidence;
    private readonly TextParameter _typeParameter;
    private readonly TextParameter _taskParameter;
    private readonly NumberParameter _requiredIoU;
    private readonly NumberParameter _requiredIoUConfidence;
    private readonly NumberParameter _orderParameter;
    private readonly NumberParameter _normalizeParameter;
    private readonly NumberParameter _outputLayerParameter;
    private readonly NumberParameter _smoothParameter;
    private readonly NumberParameter _maxNumberParameter;
    private readonly IdParameter _sourceParameter;
    private readonly TextParameter _factorParameter;
    private readonly NumberRangeParameter _intensityRangeParameter;
    private readonly FileParameter _selectedFile2;
    private readonly ModelSegmentation.InverseParameter _inverseParameter;
    private readonly NumberParameter _activationKindParameter;

    /// <summary>
    /// State filled by Init and read on every Perform call, so Init must run before Perform.
    /// </summary>
    private RtModuleHolder _holder;
    private WorkflowInfo _workflowInfo;
    private RtWorkflow.ImageHistogram _histogram;
    private InferenceSession _inferenceSession;
    private SessionOptions _sessionOptions;
    private IModelProcessing _modelProcessing;
    private bool _inside;
    private int _maxNumber;
    private int _smoothing;
    private int _min;
    private int _max;
    /// <summary>
    /// Mask canvas created on the first Perform call and reused on later calls, then resized for
    /// each prediction.
    /// </summary>
    private SegmentationMatrix _onnxSegMatrix;
    private string _workspaceTempPath;

    /// <summary>
    /// Registers every parameter under its key with its default: confidence 0.7, iou 0.3 and
    /// nms_threshold 0.4. It also adds the single output "value".
    /// </summary>
    public OnnxSegmentation(AbstractSegmentationInfo info) : base(info, 50)
    {
        AddParameter(_typeParameter = new TextParameter("type", "Type"));
        AddParameter(_taskParameter = new TextParameter("task", ""));
        AddParameter(_selectedFile = new FileParameter("file", ""));
        AddParameter(_selectedFile2 = new FileParameter("file2", ""));
        AddParameter(_sourceParameter = new IdParameter("source"));
        AddParameter(_factorParameter = new TextParameter("factor", ""));
        AddParameter(_orderParameter = new NumberParameter("order", 0));
        AddParameter(_normalizeParameter = new NumberParameter("normalize", 0));
        AddParameter(_outputLayerParameter = new NumberParameter("outputLayer", 0));
        AddParameter(_requiredIoUConfidence = new NumberParameter("nms_threshold", 0.4f));
        AddParameter(_requiredConfidence = new NumberParameter("confidence", 0.7d));
        AddParameter(_requiredIoU = new NumberParameter("iou", 0.3f));
        AddParameter(_smoothParameter = new NumberParameter("smooth", 0));
        AddParameter(_maxNumberParameter = new NumberParameter("maxnum", 0));
        AddParameter(_inverseParameter = new ModelSegmentation.InverseParameter());
        AddParameter(_intensityRangeParameter = new NumberRangeParameter("intensityRange", 0, 1));
        AddParameter(_activationKindParameter = new NumberParameter("activationKind", 0));
        AddOutput("value");
    }

    public override bool IsInverse => _inverseParameter.IsInverse;

    private Analyse _analyse;
    private Jallavia.Breeze.Api.Entry.Factors.Factor _factor;
    private int _factorIndex;
    private byte[][] _colorIndex;

    /// <summary>
    /// The base Init runs first, so members it sets, such as CameraId, are ready before Perform.
    /// </summary>
    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        workflow.EnsureSampleAverageSupportedForSegmentation();

        // With a source node, the input image is built from a factor of that node's analysis;
        // without one, _analyse stays null and Perform uses the frames' histogram.
        DescriptorTreeNode n = _sourceParameter.GetNode(node);

        if (n != null)
        {
            _analyse = n.Analyse;
            _factor = _analyse.GetFactor(_factorParameter.ValueStr);
            _factorIndex = _analyse.FactorHolder.GetFactorIndex(_factor);
            _colorIndex = ColorScalesHelper.Instance().CreateColorIndex(workflow.ColorScale);
        }
        else
        {
            _analyse = null;
            _factor = null;
        }

        _holder = holder;
        // Flags are read by value: order is true when the parameter is 0, while normalize and
        // outputLayer are true when theirs is 1.
        var order = _orderParameter.ValueInt == 0;
        var normalize = _normalizeParameter.ValueInt == 1;
        var outputLayer = _outputLayerParameter.ValueInt == 1;
        _workflowInfo = workflowInfo;
        _histogram = workflow.Histogram;
        string modelPath = _selectedFile.GetFileUsingConstants(workflow);
        // Fails early if the model file is missing, so the session, options and processing are
        // never created; CleanUp null-checks them for that reason.
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException("Cannot locate file: " + modelPath);
        }

        OnnxUtils.FineTuningParameters fineTuning = null;
        // Tuning values are passed only when hardware acceleration is off; otherwise null leaves
        // the prefilled options to decide.
        if (!workflowInfo.UseHardwareAcceleration)
        {
            fineTuning = new OnnxUtils.FineTuningParameters(0, 1, ExecutionMode.ORT_PARALLEL, GraphOptimizationLevel.ORT_ENABLE_EXTENDED);
        }

        _sessionOptions = OnnxUtils.GetPreFilledSessionOptions(workflowInfo.UseHardwareAcceleration, null, fineTuning);
        _inferenceSession = new InferenceSession(modelPath, _sessionOptions);

        // An empty task counts as "Detection". The "when" guard covers every name in its pattern,
        // so "FastSAM" with a Detection task reaches the throw. SAM reads a second file rather
        // than metadata from the session.
        string task = string.IsNullOrEmpty(_taskParameter.ValueStr) ? "Detection" : _taskParameter.ValueStr;
        _modelProcessing = _typeParameter.ValueStr switch
        {
            "FasterRCNN" => new FasterRcnn(_inferenceSession.InputMetadata, order, normalize),
            "Yolo4" => new Yolo4(_inferenceSession.OutputMetadata, (float)_requiredIoUConfidence.GetValue(), _inferenceSession.InputMetadata),
            "Yolo5" => new Yolo5(_inferenceSession.InputMetadata, _inferenceSession.OutputMetadata, outputLayer),
            "Yolo8" or "Yolo11" when task == "Detection" => new UltralyticsYolo(_inferenceSession.InputMetadata, _inferenceSession.OutputMetadata, _requiredIoU.GetValueFloat(), _activationKindParameter.ValueInt),
            "Yolo8" or "Yolo11" or "FastSAM" when task == "Segmentation" => new UltralyticsYoloBackboneSegmentation(_inferenceSession.InputMetadata, _inferenceSession.OutputMetadata, _requiredIoU.GetValueFloat(), _activationKindParameter.ValueInt),
            "SAM" => new SegmentAnything(_selectedFile2.ValueStr, 1024),
            _ => throw new CodedException(CodedMessage.ModelError, $"Processing for {_typeParameter.ValueStr} ({task}) not implemented yet", null, LogType.Error)
        };

        _inside = _inverseParameter.IsInside;
        _maxNumber = _maxNumberParameter.ValueInt;
        _smoothing = _smoothParameter.ValueInt;
        // Converts the 0 to 1 range into byte levels, e.g. low 0.2 and high 1 give _min 51 and
        // _max 255.
        _min = (int)(_intensityRangeParameter.ValueLow * 255f);
        _max = (int)(_intensityRangeParameter.ValueHigh * 255f);
        _workspaceTempPath = workflow.WorkspacePath?.TempPath;
    }

    /// <summary>
    /// Releases the native session, its options and the processing, plus the extra mask matrix if
    /// Perform created one.
    /// </summary>
    public override void CleanUp()
    {
        base.CleanUp();
        _inferenceSession?.Dispose();
        _sessionOptions?.Dispose();
        _modelProcessing?.Dispose();
        _onnxSegMatrix?.CleanUp();
    }

    /// <summary>
    /// Rectangle result that keeps the model's class label and score; the maxNumber step sorts on
    /// Confidence.
    /// </summary>
    public class SpatialRectangleObjectWithLabel(int x, int y, int w, int h, int label, float confidence) : SpatialRectangleObject(x, y, w, h)
    {
        public int Label { get; init; } = label;
        public float Confidence { get; init; } = confidence;
    }

    private RtModelFrame[] _modelFrames;

    /// <summary>
    /// Returns mask-derived objects when the first prediction has pixels. Otherwise it returns the
    /// rectangles, or, when not inside, the objects found in the base area outside them.
    /// </summary>
    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var frames = framesAndRefs.Frames;
        var segmentationMatrix = GetOrCreate(segmentationId, frames);
        // Marks the base area in the matrix; the rows built below only take pixels where this
        // matrix is nonzero.
        MarkBaseArea(segmentationMatrix, baseArea, frames);

        if (_onnxSegMatrix == null)
        {
            // An identified base area gets its own canvas so masks can later be checked against
            // its matrix. Any other base area writes masks straight into the segmentation matrix.
            if (baseArea is RtIdentifiedObject)
            {
                _onnxSegMatrix = new SegmentationMatrix(CameraId, segmentationId, frames.Count, frames.Width.Value);
            }
            else
            {
                _onnxSegMatrix = segmentationMatrix;
            }
        }

        // One task per bounding-box row, each giving width by 3 RGB values; column c is counted
        // from the box's left edge.
        List<Task<ushort[,]>> list = [];
        var rtRectangle = baseArea.BoundingBox;
        var width = rtRectangle.Width;
        var height = rtRectangle.Height;
        var endY = rtRectangle.Y + height;
        var pEnd = rtRectangle.X + width;

        if (_analyse != null)
        {
            // The previous array is passed back in on each call and the result is stored for the
            // next one.
            _modelFrames = framesAndRefs.Frames.ModelFrameArray(_analyse, _modelFrames);

            var min = _factor.Min;
            var max = _factor.Max;
            // Scales factor values to 0..1 before colour lookup, e.g. min 0, max 2 and value 1.5
            // give 0.75.
            var invAbs = 1 / (max - min);

            for (var i = rtRectangle.Y; i < endY; i++)
            {
                // Copies the loop variable so each task reads its own row and not the last value
                // of i.
                var row = i;
                list.Add(Task.Run(() =>
                {
                    var res = new ushort[width, 3];
                    var data = segmentationMatrix.Data;

                    // Matrix rows and columns are read at index plus one, as with every Data
                    // access in this class.
                    var d = data[row + 1];
                    var i2 = rtRectangle.X;

                    var c = 0;
                    while (i2 < pEnd)
                    {
                        // Pixels outside the marked base area keep the array's default zeros and
                        // so stay black.
                        if (d[i2 + 1] != 0)
                        {
                            var mFrame = _modelFrames[row];

                            var value = (mFrame[(WavelengthIndex)_factorIndex, (PixelIndex)i2] - min) * invAbs;
                            var argb = _colorIndex[BreezeColor.ToRGB(value)];

                            res[c, 0] = argb[0];
                            res[c, 1] = argb[1];
                            res[c, 2] = argb[2];
                        }

                        i2++;
                        c++;
                    }

                    return res;
                }));
            }
        }
        else
        {
            var histogram = _histogram.UpdateWithCamera(framesAndRefs.Camera);
            var normalizeHistogram = new ImageWriter.NormalizeHistogram(histogram, _workflowInfo.OptimizerRgbBands, _workflowInfo.MaxValueForVisualization);
            var refOrFrames = frames.ReferenceOrRawFrameList();

            for (var i = rtRectangle.Y; i < endY; i++)
            {
                var dataTemp = new ushort[width, 3];
                var data = segmentationMatrix.Data;
                var dataLineTemp = data[i + 1];
                // The histogram path returns one task per row too, and Normalize replaces the list
                // before the image is built.
                list.Add(normalizeHistogram.Add(dataTemp, refOrFrames[i], rtRectangle.X, pEnd, dataLineTemp));
            }

            list = normalizeHistogram.Normalize(list, width);
        }

        // _min and _max from the intensity range are passed here along with the row data.
        using var imageBmp = ImageWriter.ImageWriter<Measurement>.ConvertDataListToImage(width, list, segmentationMatrix, rtRectangle, _min, _max);

        // Debug option that writes the exact model input as a PNG with a unique name, in the
        // workspace temp folder or else the system temp path.
        if (_workflowInfo.SaveOnnxInputImages)
        {
            using var data = imageBmp.Encode(SKEncodedImageFormat.Png, 80);
            using var stream = File.OpenWrite(Path.Combine(_workspaceTempPath ?? Path.GetTempPath(), "onnxImage-" + UniqueUid.GenerateUniqueId() + ".png"));
            data.SaveTo(stream);
            _logger.Debug("Onnx input image created in Workspace temp folder: " + stream.Name + ". Tip: turn this off in Breeze Settings on the Runtime tab.");
        }

        var requiredConfidence = (float)_requiredConfidence.GetValue();
        NamedOnnxValue[] inputs = [
            NamedOnnxValue.CreateFromTensor(_inferenceSession.InputMetadata.First().Key, _modelProcessing.PreProcess(imageBmp))
        ];

        using var results = _inferenceSession.Run(inputs);
        // PostProcess gets the confidence threshold and the bounding box, and its predictions are
        // placed relative to that box.
        var predictions = _modelProcessing.PostProcess(results.ToArray(), requiredConfidence, rtRectangle);

        SpatialObjectList ret = new([]);

        var pixelList = predictions.FirstOrDefault()?.PixelList;
        if (pixelList != null && pixelList.Count > 0)
        {
            // Pads each mask by the smoothing radius on both sides, e.g. smoothing 2 gives
            // totWidth 5 and signalOffset 3.
            var totWidth = _smoothing * 2 + 1;
            var signalOffset = _smoothing + 1;
            RtIdentifiedObjectList detections = new(null);

            // Larger masks are handled first and masks below _minArea are skipped.
            foreach (var prediction in predictions.Where(p => p.PixelList.Count >= _minArea).OrderByDescending(p => p.PixelList.Count))
            {
                var box = prediction.Box;
                // Box height 10.4 with totWidth 5 gives ceiling(15.4), which is 16 rows.
                _onnxSegMatrix.Resize((int)Math.Ceiling(box.Height + totWidth), (int)Math.Ceiling(box.Width + totWidth));
                var data = _onnxSegMatrix.Data;
                prediction.PixelList.AsParallel().ForAll(pixel =>
                {
                    var x = pixel.Item1;
                    var y = pixel.Item2;
                    // Pixels that fall outside the resized canvas are dropped instead of written.
                    if (x < _onnxSegMatrix.Columns && y < _onnxSegMatrix.Rows)
                    {
                        data[y + signalOffset][x + signalOffset] = 1;
                    }
                });
                _onnxSegMatrix.Smooth(_smoothing);

                // Maps mask coordinates back to frame coordinates, e.g. box X 100, Xmin 20 and
                // smoothing 2 give 118.
                int ofX = (int)(rtRectangle.X + box.Xmin - _smoothing);
                int ofY = (int)(rtRectangle.Y + box.Ymin - _smoothing);
                if (baseArea is RtIdentifiedObject)
                {
                    // Only for an identified base area is the mask checked against the
                    // segmentation matrix at the computed offset.
                    _onnxSegMatrix.CheckInside(segmentationMatrix, ofX, ofY);
                }
                // Each area found in the mask keeps the label and confidence of the prediction it
                // came from.
                foreach (RtIdentifiedObject detected in RtObjectIdentificationHelper.IdentifyAreas(_onnxSegMatrix, _shrink, _minArea, _maxArea))
                {
                    detected.PointList.Translate(ofX, ofY);
                    detected.Label = prediction.Label;
                    detected.Confidence = prediction.Confidence;
                    detections.Add(detected);
                }
            }

            var objectList = AnalyseObjects(_onnxSegMatrix.GetPool(), detections);
            _openlappingHandler.Handle(frames, objectList);
            // Results are ordered by their bounding boxes.
            objectList.Sort((x, y) => x.BoundingBox.CompareTo(y.BoundingBox));
            return objectList;
        }

        // Rectangle path: keeps boxes whose area is at least _minArea and, when _maxArea is not 0,
        // at most _maxArea, shifted into frame coordinates.
        ret.AddRange(predictions.Where(p => p.Box.Area >= _minArea && (_maxArea == 0 || p.Box.Area <= _maxArea)).Select(p => new SpatialRectangleObjectWithLabel((int)(rtRectangle.X + p.Box.Xmin), (int)(rtRectangle.Y + p.Box.Ymin), (int)p.Box.Width, (int)p.Box.Height, p.Label, p.Confidence)));
        if (_maxNumber > 0)
        {
            ret.Sort((x, y) =>
            {
                // The casts hold because ret is filled only by the Select above.
                var wx = (SpatialRectangleObjectWithLabel)x;
                var wy = (SpatialRectangleObjectWithLabel)y;
                return wy.Confidence.CompareTo(wx.Confidence);
            });

            // Sorted by falling confidence, so removing from the end keeps the best: 7 boxes with
            // maxnum 3 remove indices 6 to 3 and keep 3.
            for (var i = ret.Count - 1; i >= _maxNumber; i--)
            {
                ret.RemoveAt(i);
            }
        }

        // Inside mode returns the rectangles; otherwise the result is the part of the base area
        // that no rectangle covers.
        if (_inside)
        {
            return ret;
        }
        segmentationMatrix.Clear();
        var data1 = segmentationMatrix.Data;

        // Marks every base-area pixel outside all rectangles with the same plus-one offset, then
        // identifies and analyses those areas.
        baseArea.ForEveryPixel((x, y) =>
        {
            if (!ret.Contains(x, y))
            {
                data1[y + 1][x + 1] = 1;
            }
        });
        return IdentifyAndAnalyseObjects(segmentationMatrix);
    }

    /// <summary>
    /// Without a holder the reference or raw frame is used; with one, the frame that holder
    /// produces.
    /// </summary>
    public override RtFrame GetRealtimeFrame(RtFrameStack frameStack)
    {
        return _holder == null ? frameStack.ReferenceOrRawFrame : frameStack.GetFrame(_holder.Id);
    }

    /// <summary>
    /// Every sample in the line is counted, since the model result does not depend on per-sample
    /// thresholds.
    /// </summary>
    public override void PixelCountWithSampleInLine(RtFrameStack frameStack, SampleInLine line)
    {
        line.SetAll(true);
    }
}
