/*
 * Builds small ONNX models in code with the protobuf types, writes them to a temporary folder and
 * runs them through OnnxSegmentation in a workflow and through UltralyticsYolo directly. Value and
 * Constant assemble graph inputs, outputs and constant nodes. WriteDetector combines them into a
 * fixed-box detector whose score follows the image's brightest value. Workflow wires that model
 * behind FramesSegmentation, and Frame feeds it lines whose value depends only on the pixel.
 */
using System.Text.Json;
using Google.Protobuf;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.ONNX;
using Jallavia.Breeze.Api.Util.Type;
using Microsoft.ML.OnnxRuntime;
using Onnx;
using SkiaSharp;
using Xunit;

namespace Jallavia.Tests.BreezeApi.Jobs;

/// <summary>
/// A workflow with an ONNX object detector: FramesSegmentation cuts the lines into areas, OnnxSegmentation
/// turns each area into an image, runs the model with ONNX Runtime and makes its boxes objects.
/// </summary>
[Collection("BreezeWorkflow")]
public class OnnxSegmentationTests : IDisposable
{
    private const int Width = 16;
    private const int Bands = 3;

    /// <summary>
    /// Each test instance gets its own folder, which Dispose removes with its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("onnx-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Only fixed dimensions are set, for example (1, 3, 16, 16) for the detector input; no
    /// symbolic dimensions are used.
    /// </summary>
    private static ValueInfoProto Value(string name, TensorProto.Types.DataType type, params long[] dims)
    {
        var shape = new TensorShapeProto();
        foreach (var d in dims)
            shape.Dim.Add(new TensorShapeProto.Types.Dimension { DimValue = d });
        return new ValueInfoProto
        {
            Name = name,
            Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = (int)type, Shape = shape } }
        };
    }

    /// <summary>
    /// An ONNX Constant node emits the tensor held in its value attribute, so the output name
    /// carries fixed data without any input.
    /// </summary>
    private static NodeProto Constant(string output, TensorProto value) => new()
    {
        OpType = "Constant", Output = { output },
        Attribute = { new AttributeProto { Name = "value", Type = AttributeProto.Types.AttributeType.Tensor, T = value } }
    };

    /// <summary>
    /// A detector in the FasterRCNN output form: one box at x 2-10, y 3-12 of its 16 x 16 input, label 1, with the
    /// brightest input value as score, so an image without bright pixels finds nothing.
    /// </summary>
    private string WriteDetector()
    {
        // ReduceMax without axes and with keepdims 0 collapses the whole image to a scalar.
        // Reshape with the constant shape [1] turns it into the one-element scores tensor that
        // sits beside the single box and label.
        var graph = new GraphProto
        {
            Name = "detector",
            Input = { Value("image", TensorProto.Types.DataType.Float, 1, 3, Width, Width) },
            Output =
            {
                Value("boxes", TensorProto.Types.DataType.Float, 1, 4),
                Value("labels", TensorProto.Types.DataType.Int64, 1),
                Value("scores", TensorProto.Types.DataType.Float, 1)
            },
            Node =
            {
                Constant("boxes", new TensorProto { DataType = (int)TensorProto.Types.DataType.Float, Dims = { 1, 4 }, FloatData = { 2, 3, 10, 12 } }),
                Constant("labels", new TensorProto { DataType = (int)TensorProto.Types.DataType.Int64, Dims = { 1 }, Int64Data = { 1 } }),
                Constant("shape", new TensorProto { DataType = (int)TensorProto.Types.DataType.Int64, Dims = { 1 }, Int64Data = { 1 } }),
                new NodeProto
                {
                    OpType = "ReduceMax", Input = { "image" }, Output = { "max" },
                    Attribute = { new AttributeProto { Name = "keepdims", Type = AttributeProto.Types.AttributeType.Int, I = 0 } }
                },
                new NodeProto { OpType = "Reshape", Input = { "max", "shape" }, Output = { "scores" } }
            }
        };
        // Opset 13 keeps ReduceMax's axes as an attribute, so leaving the attribute out reduces
        // over every dimension.
        var model = new ModelProto { IrVersion = 8, Graph = graph, OpsetImport = { new OperatorSetIdProto { Version = 13 } } };
        var path = Path.Combine(_folder, "detector.onnx");
        File.WriteAllBytes(path, model.ToByteArray());
        return path;
    }

    /// <summary>
    /// Areas of Width = 16 lines, with no gap or overlap, give 16 x 16 images that match the
    /// detector's input size.
    /// </summary>
    private static string Workflow(string model) => $"""
        <breezeapi name="Onnx" id="wf-onnx-1" sourceversion="1.0.0">
          <settings><referenceConvertTo maxSaturatedBand="0">Reflectance</referenceConvertTo></settings>
          <graph type="evaluation">
            <function type="None">
              <function type="FramesSegmentation" id="frames">
                <param name="frames">{Width}</param>
                <param name="gap">0</param>
                <param name="overlap">0</param>
                <param name="reqsamples">false</param>
                <function type="OnnxSegmentation" id="onnx">
                  <param name="type">FasterRCNN</param>
                  <param name="file">{model}</param>
                  <param name="confidence">0.7</param>
                  <param name="minarea">1</param>
                  <function type="Object" id="start" alias="Start"/>
                  <function type="Spatial" id="area"><param name="siunit">false</param></function>
                </function>
              </function>
            </function>
          </graph>
        </breezeapi>
        """;

    /// <summary>
    /// The value depends only on the pixel; the lambda ignores its first argument.
    /// </summary>
    private static ShortFrame Frame(long frameNumber, Func<int, short> valueOfPixel) =>
        WorkflowFrames.Frame(Bands, Width, frameNumber, (_, p) => valueOfPixel(p));

    [Fact]
    public void OnnxDetectorBoxesBecomeObjects()
    {
        var workflow = Path.Combine(_folder, "workflow.xml");
        File.WriteAllText(workflow, Workflow(WriteDetector()));
        // As the camera's WorkflowInfo sets it: the images of reflectance are scaled to its maximum.
        var (api, json, errors) = WorkflowFrames.Load(workflow, Bands, Width, objectsOf: evaluation => evaluation.RootSample.ChildList.SelectMany(area => area.ChildList),
            configure: info => info.MaxValueForVisualization = new MaxValueForVisualization(true, info.ReferenceType, info.MaxSignal));
        WorkflowFrames.SetReferences(api, _folder, Bands, Width);

        // Two areas of 16 lines: the first has a bright patch, the second is dark all over.
        for (var n = 0; n < 2 * Width; n++)
        {
            // A copy per iteration, so the lambda reads this frame's line number rather than the
            // shared loop variable.
            var line = n;
            api.PredictFrame(Frame(n, p => line < Width && p is >= 4 and <= 9 && line is >= 4 and <= 9 ? WorkflowFrames.Value(0.9) : WorkflowFrames.Value(0.1)));
        }
        // Waits for the evaluation to finish so that json and errors are complete before they are
        // read.
        api.StopAndWaitUntilFinished();

        Assert.Empty(errors);
        var objects = json.Select(j => JsonDocument.Parse(j).RootElement).ToList();
        // Only the first area scores above the 0.7 confidence; the dark area's maximum stays below
        // it and yields no object.
        var found = Assert.Single(objects);
        Assert.Equal(3L, found.GetProperty("StartLine").GetInt64());
        // With siunit off, the area descriptor is the box's (10 - 2) * (12 - 3) = 72 pixels.
        Assert.Equal(8 * 9f, found.GetProperty("Descriptors")[1].GetSingle());
    }

    /// <summary>
    /// A YOLO input of 8 x 8: an image smaller than the input after a larger one leaves no pixel of the larger one.
    /// </summary>
    [Fact]
    public void YoloInputOfASmallImageHoldsNothingOfTheImageBefore()
    {
        // The model's only output is a constant 1 x 5 x 1 zero tensor, so only the input side of
        // UltralyticsYolo matters here.
        var graph = new GraphProto
        {
            Name = "yolo",
            Input = { Value("images", TensorProto.Types.DataType.Float, 1, 3, 8, 8) },
            Output = { Value("output0", TensorProto.Types.DataType.Float, 1, 5, 1) },
            Node = { Constant("output0", new TensorProto { DataType = (int)TensorProto.Types.DataType.Float, Dims = { 1, 5, 1 }, FloatData = { 0, 0, 0, 0, 0 } }) }
        };
        var path = Path.Combine(_folder, "yolo.onnx");
        File.WriteAllBytes(path, new ModelProto { IrVersion = 8, Graph = graph, OpsetImport = { new OperatorSetIdProto { Version = 13 } } }.ToByteArray());
        using var session = new InferenceSession(path);
        var yolo = new UltralyticsYolo(session.InputMetadata, session.OutputMetadata, 0.5f, 0);
        using var large = new SKBitmap(8, 8);
        large.Erase(SKColors.White);
        using var small = new SKBitmap(4, 4);
        small.Erase(SKColors.Black);

        // Preprocessing the white 8 x 8 image first fills the whole input; the black 4 x 4 image
        // after it must not leave any of that white behind.
        yolo.PreProcess(large);
        var tensor = yolo.PreProcess(small);

        // Channel 0 at row 7, column 7 is the input's far corner, outside the small image's 4 x 4
        // area; the check requires it to be 0 after the small image.
        Assert.Equal(0f, tensor[0, 0, 7, 7]);
    }
}
