/*
 * Splits an area into blocks along its frame lines. Each period of frames plus gap lines starts a
 * block of frames lines, which is widened by overlap lines, and each block becomes its own object.
 * Init must run before the other members, because it copies the parameters into the fields they
 * all read. GetSegmentationValue tests one incoming line by its frame number against the same
 * period, and PixelCountWithSampleInLine applies that result to a whole line.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public class FramesSegmentation : AbstractSegmentation, IRealtimeSampleDetectionSegmentation
{

    public class Info : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new FramesSegmentation(this);
        }

        public override string Name => "FramesSegmentation";
    }

    private readonly NumberParameter framesParameter;
    private readonly NumberParameter gapParameter;
    private readonly NumberParameter overlapParameter;
    private readonly BoolParameter requiredChildNodesParameter;
    private int _frames;
    private int _total;
    private int _overlap;
    private int _framesOverlap;
    private int _gap;
    private bool _requireNoSamples;

    public FramesSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        // With the defaults of 10 frames, no gap and no overlap, blocks of 10 lines follow one
        // another directly.
        AddParameter(framesParameter = new NumberParameter("frames", 10));
        AddParameter(gapParameter = new NumberParameter("gap", 0));
        AddParameter(overlapParameter = new NumberParameter("overlap", 0));
        AddParameter(requiredChildNodesParameter = new BoolParameter("reqsamples", false));
        AddOutput("value");
    }

    public override void Init(RtWorkflow rtWorkflow, WorkflowInfo workflowInfo, Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(rtWorkflow, workflowInfo, node, holder);
        _frames = framesParameter.GetValueInt();
        _gap = gapParameter.GetValueInt();
        // _total is the period length, and _framesOverlap is how many lines from a block's start
        // belong to it; for example, frames 10 and overlap 4 give 14.
        _total = _frames + _gap;
        _overlap = overlapParameter.GetValueInt();
        _framesOverlap = _frames + _overlap;
        // "reqsamples" is stored inverted: when it is off, Segmented reports true even when there
        // are no samples.
        _requireNoSamples = !requiredChildNodesParameter.ValueBool;
    }

    public int MinArea => 0;
    public int Overlap => _overlap;

    public override bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i)
    {
        return GetSegmentationValue(frameStack, mf, i, true);
    }

    public bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i, bool checkGap)
    {
        // With no gap and the gap check on, every line passes; PixelCountWithSampleInLine turns
        // the check off so that the period test still runs.
        if (checkGap && _gap == 0)
        {
            return true;
        }

        long frameNumber = frameStack.PixelLine.FrameNumber;
        // Frame 0 passes before the modulo is taken.
        if (frameNumber == 0)
        {
            return true;
        }

        // Lines at frames..total-1 in each period fall outside; with frames 10
        // and gap 2, positions 0 to 9 pass and 10 and 11 fail. With no gap, position 0 fails
        // instead, so that the line between two blocks ends the first one.
        long pos = frameNumber % _total;
        return (pos > 0 || _gap > 0) && pos < _frames;
    }

    public void PixelCountWithSampleInLine(RtFrameStack frameStack, SampleInLine line)
    {
        // Marks every pixel of the line with the single per-line result, ignoring position within
        // the line.
        line.SetAll(GetSegmentationValue(frameStack, null, 0, false));
    }

    public IRealtimeSampleDetectionSegmentation CreateCloneForThreadSafety(WorkflowInfo workflowInfo, Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode node)
    {
        // Returns this same instance instead of a copy, so every caller shares the fields set in
        // Init.
        return this;
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        SpatialObjectList list = new SpatialObjectList();
        RtRectangle bb = baseArea.BoundingBox;
        // Areas no taller than frames plus overlap stay whole as one rectangle spanning their
        // bounding box, not the area's own shape.
        if (bb.Height > _framesOverlap)
        {
            List<RtIdentifiedObject> objects = new List<RtIdentifiedObject>();
            // One block is created per started period; a height of 25 with frames 10 and gap 2
            // gives ceil(25/12) = 3.
            int num = (int)Math.Ceiling((float)bb.Height / (float)_total);
            for (int j = 0; j < num; j++)
            {
                objects.Add(new RtIdentifiedObject(0));
            }

            baseArea.ForEveryPixel((x, y) =>
            {
                // Offsets are counted from the bounding box top; with frames 10, gap 2 and overlap
                // 4, offset 13 lands in block 1 (13-12 = 1 < 14) and block 0 (13 < 14), while with
                // no overlap offset 11 joins no block, because 11 is not below 10.
                int rest = y - bb.Y;
                int part = rest / _total;
                // A pixel joins the block it falls in by period and, where the overlap reaches past
                // the gap, each earlier block whose frames plus overlap lines cover it.
                for (; part >= 0 && rest - (_total * part) < _framesOverlap; part--)
                {
                    objects[part].Add(x, y);
                }
            });
            ObjectModes objectModes = new ObjectModes(ObjectMode.Border);
            // Blocks that received no pixel, for example where the area is not a full rectangle,
            // are left out; the rest get a border analysis before being added.
            foreach (RtIdentifiedObject obj in objects)
            {
                if (obj.PixelCount > 0)
                {
                    obj.AnalyseObject(objectModes);
                    list.Add(obj);
                }
            }
        }
        else
        {
            list.Add(new SpatialRectangleObject(bb.X, bb.Y, bb.Width, bb.Height));
        }

        return list;
    }

    public override bool Segmented(bool segmented)
    {
        // A line counts as segmented if the caller already found it so, or whenever reqsamples is
        // off.
        return segmented || _requireNoSamples;
    }
}
