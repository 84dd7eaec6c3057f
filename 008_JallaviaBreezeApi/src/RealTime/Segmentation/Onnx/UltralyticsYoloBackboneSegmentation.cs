/*
 * Same decoding as UltralyticsYolo, but all scores are treated as one class and kept masks get
 * sequential labels instead of class ids.
 */
namespace Jallavia.Breeze.Api.RealTime.Segmentation.ONNX;

public class UltralyticsYoloBackboneSegmentation : UltralyticsYolo
{
    public UltralyticsYoloBackboneSegmentation(IReadOnlyDictionary<string, Microsoft.ML.OnnxRuntime.NodeMetadata> inputMetadata,
        IReadOnlyDictionary<string, Microsoft.ML.OnnxRuntime.NodeMetadata> outputMetadata, float iou, int activationKind)
        : base(inputMetadata, outputMetadata, iou, activationKind)
    {
        ClassCount = 1;
        UseClassLabeling = false;
    }
}
