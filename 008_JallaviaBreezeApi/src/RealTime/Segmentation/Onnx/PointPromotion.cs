/*
 * Holds an integer X and Y position together with a string OpType.
 */
namespace Jallavia.Breeze.Api.RealTime.Segmentation.ONNX;

public class PointPromotion
{
    public int X { get; set; }
    public int Y { get; set; }
    public string OpType { get; set; }
}
