/*
 * Splits the line into column runs taken from the "intervals" text, which is parsed again on every
 * call, since nothing beyond the parameter is stored. GetSegmentationValue checks each pixel
 * against the frame stack's width. Perform clips every interval to the base area's bounding box
 * and returns one rectangle for each interval that is left.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

/// <summary>
/// Splits the line into column intervals ("intervals", e.g. "0-99;200-299", inclusive pixel
/// columns): one object per interval within the base area's rows.
/// </summary>
public class HorizontalIntervalSegmentation : AbstractSegmentation
{
    public class Info : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new HorizontalIntervalSegmentation(this);

        public override string Name => "HorizontalIntervalSegmentation";
    }

    private readonly TextParameter _intervalsParameter;

    public HorizontalIntervalSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        // The default empty text gives no intervals, so GetSegmentationValue is false for every
        // pixel and Perform returns an empty list.
        AddParameter(_intervalsParameter = new TextParameter("intervals", ""));
        AddOutput("value");
    }

    /// <summary>
    /// The intervals clipped to the line, and per column whether an interval covers it.
    /// </summary>
    public (List<(int start, int end)>, bool[]) ParseValues(int lineWidth)
    {
        var intervals = new List<(int start, int end)>();
        var isSet = new bool[lineWidth];
        // Null text counts as empty, and empty entries such as those from ";;" are dropped.
        foreach (var part in (_intervalsParameter.Text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bounds = part.Split('-', StringSplitOptions.TrimEntries);
            // A part that does not split into exactly two integers is skipped; "5", "a-9" and
            // "-3-7" are all skipped (the last one splits into "", "3" and "7").
            if (bounds.Length != 2 || !int.TryParse(bounds[0], out var start) || !int.TryParse(bounds[1], out var end))
                continue;
            start = Math.Max(0, start);
            // For example, with lineWidth 150, "100-199" becomes (100, 149), and "200-299" ends at
            // 149, below its start, so it is dropped by the next check.
            end = Math.Min(lineWidth - 1, end);
            if (end < start)
                continue;
            intervals.Add((start, end));
            // Overlapping intervals are both kept in the list; isSet only marks their union.
            for (var x = start; x <= end; x++)
                isSet[x] = true;
        }
        return (intervals, isSet);
    }

    public override bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i)
    {
        // The parse runs once per pixel call, against the full frame stack width; any i at or
        // beyond that width is false.
        var (_, isSet) = ParseValues(frameStack.Width.Value);
        return i < isSet.Length && isSet[i];
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var bb = baseArea.BoundingBox;
        // Passing bb.X + bb.Width as the width clips every interval at the base area's right edge.
        var (intervals, _) = ParseValues(bb.X + bb.Width);
        var list = new SpatialObjectList();
        foreach (var (start, end) in intervals)
        {
            var x0 = Math.Max(start, bb.X);
            var x1 = Math.Min(end, bb.X + bb.Width - 1);
            // An interval that ends left of the area is dropped here; for example, 0-30 with bb.X
            // 50 gives x0 50 and x1 30.
            if (x1 >= x0)
                list.Add(new SpatialRectangleObject(x0, bb.Y, x1 - x0 + 1, bb.Height));
        }
        return list;
    }
}
