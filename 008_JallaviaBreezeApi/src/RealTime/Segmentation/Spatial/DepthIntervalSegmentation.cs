/*
 * Splits a depth object into consecutive pieces whose depth boundaries fall on a grid defined by
 * an intervals parameter such as "from:step;from:step". Init parses that text into DepthInterval
 * records. Perform requires a depth object as parent and recurses into any parts it was merged
 * from. For each leaf it walks grid cells from Start to End, mapping each cell's depth range
 * linearly onto the leaf's bounding box. Consecutive cells sharing interval and index are joined
 * into one object through the lastObject reference carried through the recursion. The
 * measurement's core direction decides whether cells are cut along y or x.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using static Jallavia.Breeze.Api.Util.StringHelper;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// Segments a receiver object into intervals.
/// </summary>
public class DepthIntervalSegmentation : AbstractSegmentation
{
    private readonly TextParameter _intervalsParameter;
    
    /// <summary>
    /// Tolerance for floating-point depth comparisons, used in interval lookup, index rounding and
    /// gap adjustment.
    /// </summary>
    private static readonly double epsilon = 0.0000000001;

    /// <summary>
    /// Parsed at Init and never empty, because ParseIntervals falls back to a single interval.
    /// </summary>
    private List<DepthInterval> _intervals;

    /// <summary>
    /// A gap below 1% of an interval's step counts as rounding error and is closed by
    /// AdjustIntervalGaps.
    /// </summary>
    private static readonly double maxPercentageDiff = 0.01;

    public DepthIntervalSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_intervalsParameter = new TextParameter("intervals", ""));
        AddOutput("value");
    }

    public TextParameter Interval => _intervalsParameter;

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _intervals = ParseIntervals(_intervalsParameter.ValueStr);
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        if (baseArea is not DepthSegmentation.DepthObject baseDepth)
        {
            throw new CodedException(CodedMessage.GeoParentMustBeDepth);
        }

        var list = new SpatialObjectList([]);
        var coreReg = framesAndRefs.Measurement.CoreReg;
        var vertical = "vertical".EqualsIgnoreCase(coreReg.Direction);


        DepthSegmentation.DepthObject lastObject = null;
        // lastObject starts as null, so the first cell always begins a new output object.
        AddIntervals(list, baseDepth, vertical, ref lastObject);

        return list;
    }

    private void AddIntervals(SpatialObjectList objectList,
        DepthSegmentation.DepthObject depthObject,
        bool vertical,
        ref DepthSegmentation.DepthObject lastObject)
    {
        // An object built by merging holds its parts in Merged; they are processed in order so
        // cells continue across part boundaries.
        if (depthObject.Merged != null)
        {
            foreach (var depth in depthObject.Merged)
            {
                AddIntervals(objectList, (DepthSegmentation.DepthObject)depth, vertical, ref lastObject);
            }
        }
        else
        {
            AddIntervalsForDepth(objectList, depthObject, vertical, ref lastObject);
        }
    }

    private void AddIntervalsForDepth(SpatialObjectList objectList,
        DepthSegmentation.DepthObject depthObject,
        bool vertical,
        ref DepthSegmentation.DepthObject lastObject)
    {
        var box = depthObject.BoundingBox;
        var xFrom = box.X;
        var yFrom = box.Y;
        var xTo = xFrom + box.Width;
        var yTo = yFrom + box.Height;
        var sizeStart = depthObject.Start;
        var sizeEnd = depthObject.End;
        var sizeLength = sizeEnd - sizeStart;

        // Snaps the leaf's start down to the grid: with From 0 and step 0.5, a start of 1.2 gives
        // index 2 and a first cell starting at 1.0.
        var interval = GetInterval(_intervals, sizeStart);
        var index = interval.CalcIndex(sizeStart);

        var start = interval.From + index * interval.Value;
        while (start < sizeEnd)
        {
            var end = start + interval.Value;
            // The stored depth range is clipped to the leaf, while index and interval name the
            // grid cell.
            var depth = new DepthSegmentation.DepthObject(vertical, Math.Max(start, sizeStart), Math.Min(sizeEnd, end),
                index, interval);

            // The first and last cells can give values below 0 or above 1, and GetWithin then
            // clamps the resulting pixels to the box.
            var relStart = (start - sizeStart) / sizeLength;
            var relEnd = (end - sizeStart) / sizeLength;

            if (vertical)
            {
                var yy1 = (int)(yFrom + box.Height * relStart);
                var yy2 = (int)(yFrom + box.Height * relEnd);
                // Keeps a cell thinner than one pixel as a one-pixel band.
                if (yy1 == yy2)
                {
                    yy2++;
                }

                int ys = DepthSegmentation.GetWithin(yy1, yFrom, yTo);
                int ye = DepthSegmentation.GetWithin(yy2, yFrom, yTo);

                depth.AddRect(
                    xFrom, ys,
                    xTo, ye);
            }
            else
            {
                var xx1 = (int)(xFrom + box.Width * relStart);
                var xx2 = (int)(xFrom + box.Width * relEnd);
                if (xx1 == xx2)
                {
                    xx2++;
                }

                int xs = DepthSegmentation.GetWithin(xx1, xFrom, xTo);
                int xe = DepthSegmentation.GetWithin(xx2, xFrom, xTo);

                depth.AddRect(
                    xs, yFrom,
                    xe, yTo);
            }

            if (depth.PixelCount > 0)
            {
                // A match means this cell continues the previous output object's cell, as when a
                // cell spans two merged parts, so each grid cell yields one object.
                if (lastObject != null && lastObject.Interval == depth.Interval && lastObject.Index == depth.Index)
                {
                    // The part is analysed only for its border before merging, and the combined
                    // object is then re-analysed with the configured modes.
                    depth.AnalyseObject(new ObjectModes([ObjectMode.Border]), false);
                    lastObject.Merge(depth);
                    
                    lastObject.AnalyseObject(ObjectModes, true);
                }
                else
                {
                    depth.AnalyseObject(ObjectModes, false);
                    objectList.Add(depth);
                    lastObject = depth;
                }
            }

            // Advances one step, then looks up the interval again and re-snaps the start, so
            // crossing into a new interval's range moves onto that interval's grid.
            start += interval.Value;
            interval = GetInterval(_intervals, start);

            index = interval.CalcIndex(start);
            start = interval.From + index * interval.Value;
        }
    }

    private static DepthInterval GetInterval(List<DepthInterval> intervals, double start)
    {
        // Returns the last interval whose From is not more than epsilon above start, which relies
        // on the list being in ascending From order. A start before the first From returns the
        // first interval.
        for (int i = 1; i < intervals.Count; i++)
        {
            if (intervals[i].From - start > epsilon)
            {
                return intervals[i - 1];
            }
        }

        return intervals[^1];
    }

    public static List<DepthInterval> ParseIntervals(string value)
    {
        var intervals = new List<DepthInterval>();
        // Entries without exactly one colon are skipped, and a non-positive step throws; with no
        // valid entry the result is one interval from 0 with step 1.
        foreach (var str in value.Split(";"))
        {
            var part = str.Split(":");
            if (part.Length == 2)
            {
                var number = RtDataFormat.ToNumber(part[1]);
                if (number <= 0)
                {
                    throw new Exception("Interval must be larger than 0");
                }

                intervals.Add(new DepthInterval(RtDataFormat.ToNumber(part[0]), number));
            }
        }

        if (intervals.Count == 0)
        {
            intervals.Add(new DepthInterval(0, 1));
        }

        return AdjustIntervalGaps(intervals);
    }

    /// <summary>
    /// Adjust gaps between intervals to make it continuous. There is a rounding issue that causes
    /// a bigger gap between intervals when using intervals bigger than 2 decimals. 
    /// </summary>
    public static List<DepthInterval> AdjustIntervalGaps(List<DepthInterval> list)
    {
        // Only compares the end of iv1's first step with iv2's From. Example: 2.0:0.333 followed
        // by 2.334 gives a gap of 0.001, about 0.3% of the step, so the first step becomes 0.334.
        for (var i = 0; i < list.Count - 1; i++)
        {
            var iv1 = list[i];
            var iv2 = list[i + 1];
            var gapValue = Math.Abs(iv1.From + iv1.Value - iv2.From);
            var percentageDiff = gapValue / iv1.Value;

            if (gapValue >= epsilon && percentageDiff < maxPercentageDiff)
            {
                list[i] = iv1 with { Value = iv2.From - iv1.From };
            }
        }

        return list;
    }

    public new class Info : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new DepthIntervalSegmentation(this);
        }

        public override string Name => "DepthIntervalSegmentation";
    }

    /// <summary>
    /// From is the grid origin and Value the step. CalcIndex adds epsilon before truncating, so a
    /// pos on a boundary up to rounding error, such as 0.3 with step 0.1, gives 3 instead of 2.
    /// </summary>
    public record DepthInterval(double From, double Value)
    {
        public int CalcIndex(double pos)
        {
            return (int)((pos - From) / Value + epsilon);
        }
    }
}
