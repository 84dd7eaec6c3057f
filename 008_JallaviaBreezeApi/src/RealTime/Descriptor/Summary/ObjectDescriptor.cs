/*
 * Outputs a sample's start and end line together with the UTC ticks of the frames at the top and
 * bottom of its bounding box. The box's Y and Height index into the frame list.
 */
using System;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary;

public class ObjectDescriptor : AbstractDescriptor
{
    public class DescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new ObjectDescriptor(this);

        // The name of the function, what will be display in the editor
        public override string Name => "Object";
    }

    public ObjectDescriptor(AbstractBreezeFunctionInfo info) : base(info)
    {
        AddOutput("StartLine");
        AddOutput("EndLine");
        AddOutput("StartTime");
        AddOutput("EndTime");
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var box = spatialObject.BoundingBox;
        var frames = framesAndRefs.Frames;
        long startTime = frames[box.Y].UtcTicks;
        // Last row inside the box, e.g. Y=10 and Height=5 gives 14; it is clamped to the last
        // frame.
        var endIdx = (box.Y + box.Height) - 1;
        // A negative end index, as with Y=0 and Height=0, falls back to the start time.
        long endTime =  endIdx >= 0 ? frames[Math.Min(endIdx, frames.Count - 1)].UtcTicks: startTime;
        return [
            sample.StartLine
            , sample.EndLine
            , startTime
            , endTime
        ];
    }
}
