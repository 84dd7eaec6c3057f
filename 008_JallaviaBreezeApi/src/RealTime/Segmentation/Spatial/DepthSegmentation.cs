/*
 * Turns a measurement's core registration into depth objects, one per registered area, each a
 * pixel rectangle tagged with its start and end depth. Within a line, depth runs on from the
 * previous area: a running start is advanced by each area's length times the resolution, and
 * TrueDepth or composite areas reset it to their given depth. Rectangles span the line's width
 * around its position and the area's pixel range, clamped to the parent box. The merge parameter
 * "line" joins each line's objects into one, and "box" also joins all lines into a single object.
 * Without a core registration the result is empty.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Math = System.Math;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

using static CoreReg.DepthMode;
using static StringHelper;

using CoreLine = CoreReg.CoreLine;

/// <summary>
/// Segments core depth for an image.
/// </summary>
public class DepthSegmentation : AbstractSegmentation
{
    /// <summary>
    /// "box" merges everything, "line" merges per line, and any other value keeps each area
    /// separate.
    /// </summary>
    private readonly TextParameter mergeParameter;
    private readonly BoolParameter _coreParameter;
    private readonly BoolParameter _rubleParameter;
    private readonly BoolParameter _lossParameter;

    public DepthSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(mergeParameter = new TextParameter("merge", ""));
        // These flags filter core areas by mode; composite sections are not filtered.
        AddParameter(_coreParameter = new BoolParameter("Core", true));
        AddParameter(_rubleParameter = new BoolParameter("Ruble", true));
        AddParameter(_lossParameter = new BoolParameter("Loss", true));
        AddOutput("value");
    }

    public TextParameter MergeParameter => mergeParameter;

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var area = baseArea.BoundingBox;

        int regX = area.X;
        int regY = area.Y;
        int regXDone = regX + area.Width;
        int regYDone = regY + area.Height;

        var list = new SpatialObjectList([]);

        var measurement = framesAndRefs.Measurement;
        if (measurement != null && measurement.CoreReg != null)
        {
            var coreReg = measurement.CoreReg;
            var sizeFactor = SpatialDescriptor.GetSiFactor(measurement.Workflow.DefaultUnit, coreReg.Version);
            // Resolution metadata (default 1) is scaled by a unit factor from the workflow's
            // default unit and the registration version, and area lengths are multiplied by it to
            // give depths.
            var resolution = measurement.MetaDataProperties.GetNumber("Resolution", 1) * sizeFactor;

            var pixelsPerLine = measurement.MetaDataProperties.GetNumberInt("PixelsPerLine", 0);
            // Initial running depth, used only until an area resets it.
            var start = measurement.Properties.GetPropertyNumber("logging/startDepth", 0) * resolution;

            var vertical = "vertical".EqualsIgnoreCase(coreReg.Direction);

            // The line band runs from Position - halfLine for LineWidth pixels.
            var halfLine = coreReg.LineWidth / 2;

            bool merge = mergeParameter.ValueStr.EqualsIgnoreCase("box");
            bool qualityLine = merge || mergeParameter.ValueStr.EqualsIgnoreCase("line");

            foreach (CoreLine line in coreReg.OrderedLines)
            {
                var subList = new SpatialObjectList([]);

                foreach (CoreReg.CoreType type in line.Areas)
                {
                    if (type is CoreReg.CompArea compArea)
                    {
                        start = compArea.Depth * resolution;
                        var gaps = compArea.Gap;
                        // Composite areas split their pixel span into Number equal sections
                        // separated by Gap pixels: Start 0, End 100, Number 3 and Gap 5 give
                        // sections of 30 at 0, 35 and 70.
                        var sectionLength = (compArea.End - compArea.Start - gaps * (compArea.Number - 1)) /
                                            compArea.Number;
                        for (var i = 0; i < compArea.Number; i++)
                        {
                            var yy1 = (int)(compArea.Start + (sectionLength + gaps) * i);
                            var yy2 = (int)(yy1 + sectionLength);

                            var start1 = start;
                            // Each section covers StepLength of depth, regardless of its pixel
                            // size.
                            var end1 = start + compArea.StepLength * resolution;

                            var depth = new DepthObject(vertical, start1, end1);
                            if (vertical)
                            {
                                // Vertical cores mirror the across-line position, so x runs from
                                // PixelsPerLine minus the band's far edge up to PixelsPerLine
                                // minus its near edge.
                                var xx1 = GetWithin(pixelsPerLine - (line.Position - halfLine + coreReg.LineWidth),
                                    regX, regXDone);
                                var xx2 = GetWithin(pixelsPerLine - (line.Position - halfLine), regX, regXDone);
                                int ys = GetWithin(yy1, regY, regYDone);
                                int ye = GetWithin(yy2, regY, regYDone);

                                depth.AddRect(
                                    xx1, ys,
                                    xx2, ye);
                            }
                            else
                            {
                                // For horizontal cores the area range runs along x and the line
                                // band along y, so the arguments to AddRect are swapped.
                                int ys = GetWithin(yy1, regX, regXDone);
                                int ye = GetWithin(yy2, regX, regXDone);

                                var xx1 = GetWithin(line.Position - halfLine, regY, regYDone);
                                var xx2 = GetWithin(line.Position - halfLine + coreReg.LineWidth, regY, regYDone);

                                depth.AddRect(
                                    ys, xx1,
                                    ye, xx2);
                            }

                            if (depth.PixelCount >= 0)
                            {
                                depth.AnalyseObject(ObjectModes, false);
                                subList.Add(depth);
                            }

                            start = end1;
                        }
                    }
                    else if (type is CoreReg.CoreArea coreArea)
                    {
                        var start1 = start;
                        var end1 = start + coreArea.Length * resolution;

                        var depth = new DepthObject(vertical, start1, end1);
                        if (vertical)
                        {
                            var xx1 = GetWithin(pixelsPerLine - (line.Position - halfLine + coreReg.LineWidth),
                                regX, regXDone);
                            var xx2 = GetWithin(pixelsPerLine - (line.Position - halfLine), regX, regXDone);
                            int ys = GetWithin(coreArea.Start, regY, regYDone);
                            int ye = GetWithin(coreArea.End, regY, regYDone);

                            depth.AddRect(
                                xx1, ys,
                                xx2, ye);
                        }
                        else
                        {
                            int ys = GetWithin(coreArea.Start, regX, regXDone);
                            int ye = GetWithin(coreArea.End, regX, regXDone);

                            var xx1 = GetWithin(line.Position - halfLine, regY, regYDone);
                            var xx2 = GetWithin(line.Position - halfLine + coreReg.LineWidth, regY, regYDone);

                            depth.AddRect(
                                ys, xx1,
                                ye, xx2);
                        }

                        // An area whose mode flag is off is skipped, but start still advances by
                        // its length so later depths stay correct.
                        if (depth.PixelCount >= 0 && ShouldAdd(coreArea.Mode))
                        {
                            depth.AnalyseObject(ObjectModes, false);
                            subList.Add(depth);
                        }

                        start = end1;
                    }
                    else if (type is CoreReg.TrueDepth trueDepth)
                    {
                        // A TrueDepth entry only resets the running depth and adds no object.
                        start = trueDepth.Depth * resolution;
                    }
                }

                if (qualityLine && subList.Count > 0)
                {
                    list.Add(Merge(vertical, subList));
                }
                else
                {
                    list.AddRange(subList);
                }
            }

            if (merge && list.Count > 0)
            {
                return [Merge(vertical, list)];
            }
        }

        return list;
    }

    private bool ShouldAdd(CoreReg.DepthMode mode)
    {
        // Modes other than Core, Ruble and Loss are always added.
        return mode switch
        {
            Core => _coreParameter.ValueBool,
            Ruble => _rubleParameter.ValueBool,
            Loss => _lossParameter.ValueBool,
            _ => true
        };
    }
    
    /// <summary>
    /// Starts a new object at the first part's Start; each Merge adds points and path and moves End
    /// to that part's End, so the result spans from the first Start to the last End in list order.
    /// Merged keeps the parts, and DepthIntervalSegmentation recurses into them.
    /// </summary>
    private DepthObject Merge(bool vertical, SpatialObjectList depthsToMerge)
    {
        var seed = (DepthObject)depthsToMerge[0];
        var depth = new DepthObject(vertical, seed.Start, seed.Start);
        foreach (DepthObject other in depthsToMerge)
        {
            depth.Merge(other);
        }

        depth.Merged = depthsToMerge;
        depth.AnalyseObject(ObjectModes, true);

        return depth;
    }

    /// <summary>
    /// Clamps to [min, max - 1], treating max as exclusive: GetWithin(120, 0, 100) gives 99 and
    /// GetWithin(-5, 0, 100) gives 0.
    /// </summary>
    public static int GetWithin(int value, int min, int max)
    {
        return Math.Min(Math.Max(value, min), max - 1);
    }

    /// <summary>
    /// A pixel object with a depth range; Index is -1 and Interval null unless
    /// DepthIntervalSegmentation created it.
    /// </summary>
    public class DepthObject : RtIdentifiedObject
    {
        public readonly bool Vertical;
        public double Start;
        public double End;
        public int Index;
        public DepthIntervalSegmentation.DepthInterval Interval;
        public SpatialObjectList Merged;

        public DepthObject(bool vertical, double start, double end, int index = -1,
            DepthIntervalSegmentation.DepthInterval interval = null) : base(0)
        {
            Vertical = vertical;
            Start = start;
            End = end;
            Index = index;
            Interval = interval;
        }

        /// <summary>
        /// Adds every pixel with x in [x1, x2) and y in [y1, y2), so nothing is added when x2 &lt;=
        /// x1 or y2 &lt;= y1.
        /// </summary>
        public void AddRect(int x1, int y1, int x2, int y2)
        {
            for (int y = y1; y < y2; y++)
            {
                for (int x = x1; x < x2; x++)
                {
                    Add(x, y);
                }
            }
        }

        /// <summary>
        /// Only End is taken from other, so the range covers all parts only when they are merged in
        /// ascending depth order.
        /// </summary>
        public void Merge(DepthObject other)
        {
            PointList.AddRange(other.PointList);
            Path.Add(other.Path);

            End = other.End;
        }

        public double Length => End - Start;

        /// <summary>
        /// For another object, maps its box extent onto this object's depth range along the core
        /// direction: with this box at y 100, height 200 and depth 10 to 12, an object at y 150
        /// with height 50 gives 10.5 to 11.
        /// </summary>
        public (double, double) StartEnd(ISpatialObject obj)
        {
            if (Equals(obj))
            {
                return (Start, End);
            }

            var myBox = BoundingBox;
            var box = obj.BoundingBox;

            double length = End - Start;

            if (Vertical)
            {
                var percentageFrom = (double)(box.Y - myBox.Y) / myBox.Height;
                var percentageEnd = (double)(box.Y + box.Height - myBox.Y) / myBox.Height;

                return (Start + percentageFrom * length, Start + percentageEnd * length);
            }

            var pdStart = (double)(box.X - myBox.X) / myBox.Width;
            var pdEnd = (double)(box.X + box.Width - myBox.X) / myBox.Width;

            return (Start + pdStart * length, Start + pdEnd * length);
        }

        /// <summary>
        /// Built fresh on each read, with from and interval reported as 0 when no interval is set.
        /// </summary>
        public override Dictionary<string, string> Attributes => new()
            {
                { "start", RtDataFormat.ToStringAll(Start) },
                { "end", RtDataFormat.ToStringAll(End) },
                { "index", Index.ToString() },
                { "from", RtDataFormat.ToStringAll(Interval?.From ?? 0) },
                { "interval", RtDataFormat.ToStringAll(Interval?.Value ?? 0) },
            };
    }

    public new class Info : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new DepthSegmentation(this);
        }

        public override string Name => "DepthSegmentation";
    }
}
