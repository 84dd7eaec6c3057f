/*
 * Runs several sample-detection segmentations as one, OR-ing their per-line sample flags together.
 * The reported MinArea is the smallest and Overlap the largest among the members. A private
 * scratch line is shared across calls, so concurrent use goes through CreateCloneForThreadSafety,
 * which clones every member into a new list.
 */
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Strategy;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public class RealtimeSampleDetectionList : IRealtimeSampleDetectionSegmentation
{
    private readonly List<IRealtimeSampleDetectionSegmentation> list;
    /// <summary>
    /// Starts at int.MaxValue so Math.Min picks the smallest member value; with an empty list
    /// MinArea stays int.MaxValue and Overlap stays 0.
    /// </summary>
    private int minArea = int.MaxValue;
    private int overlap;
    /// <summary>
    /// Scratch line reused for every member after the first; it is mutable per-instance state, so
    /// one instance must not run on two threads.
    /// </summary>
    private readonly SampleInLine localLine = new SampleInLine(0);

    public RealtimeSampleDetectionList(List<IRealtimeSampleDetectionSegmentation> list)
    {
        this.list = list;
        foreach (var segmentation in list)
        {
            minArea = Math.Min(minArea, segmentation.MinArea);
            overlap = Math.Max(overlap, segmentation.Overlap);
        }
    }

    public int MinArea => minArea;
    public int Overlap => overlap;

    public IRealtimeSampleDetectionSegmentation CreateCloneForThreadSafety(WorkflowInfo workflowInfo, Entry.Tree.FunctionTree.FunctionTreeNode node)
    {
        // Returns a new instance with its own localLine and cloned member detectors.
        var clones = new List<IRealtimeSampleDetectionSegmentation>(list.Count);
        foreach (var segmentation in list)
        {
            clones.Add(segmentation.CreateCloneForThreadSafety(workflowInfo, node));
        }
        return new RealtimeSampleDetectionList(clones);
    }

    public void PixelCountWithSampleInLine(RtFrameStack frameStack, SampleInLine line)
    {
        for (int i = 0; i < list.Count; i++)
        {
            // The first member writes straight into the caller's line; later members write into
            // the scratch line, which is then merged.
            if (i == 0)
            {
                list[i].PixelCountWithSampleInLine(frameStack, line);
                continue;
            }
            localLine.UpdateSizeAndReset(line.Size);
            list[i].PixelCountWithSampleInLine(frameStack, localLine);
            /* Copy local values into the actual line */
            for (int j = 0; j < line.Values.Length; j++)
            {
                // Merge only turns false into true, so the result is an OR: flags [T,F,F] and
                // [F,F,T] give [T,F,T].
                if (!line.Values[j] && localLine.Values[j])
                {
                    line[j] = true;
                }
            }
        }
    }
}
