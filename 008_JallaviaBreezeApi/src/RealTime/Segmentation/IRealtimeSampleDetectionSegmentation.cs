using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Strategy;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public interface IRealtimeSampleDetectionSegmentation
{
    /// <summary>
    ///     Calculate number of pixels with Sample in a given Line
    /// </summary>
    void PixelCountWithSampleInLine(RtFrameStack frameStack, SampleInLine line);

    /// <summary>
    /// Smallest sample area and the overlap used by detection.
    /// </summary>
    int MinArea { get; }
    int Overlap { get; }

    /// <summary>
    /// Each thread needs its own clone, since a single instance is not meant to be shared between
    /// threads.
    /// </summary>
    IRealtimeSampleDetectionSegmentation CreateCloneForThreadSafety(WorkflowInfo workflowInfo,
        FunctionTreeNode node);
}
