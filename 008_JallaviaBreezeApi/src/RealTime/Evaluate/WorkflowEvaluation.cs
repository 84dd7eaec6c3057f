using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Action;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Evaluate;

/// <summary>
/// Evaluates the analysis tree on the frames of one measurement: the root sample covers the base
/// area (or all frames); each segmentation splits its sample's area into objects, one child sample
/// each, and the steps under the segmentation's default port run on every child. Descriptor values
/// end up in each sample's DescriptorHolder.
/// </summary>
public class WorkflowEvaluation(FunctionTreeNode root, Resolution resolution, WorkflowInfo workflowInfo)
{
    public Sample RootSample { get; private set; }

    /// <summary>
    /// True when a segmentation counted its area as segmented (see AbstractSegmentation.Segmented).
    /// </summary>
    public bool FoundSamples { get; private set; }

    public RtFramesAndRefs FrameAndRefs { get; private set; }

    public void Analyse(RtFramesAndRefs framesAndRefs, long frameNumber, ISpatialObject baseArea)
    {
        FrameAndRefs = framesAndRefs;
        var frames = framesAndRefs.Frames;
        baseArea ??= new SpatialRectangleObject(0, 0, frames.Empty ? 0 : frames.Width.Value, frames.Count);
        baseArea.Resolution = resolution.Value;

        RootSample = new Sample();
        RootSample.Clear(baseArea, frameNumber, null);
        baseArea.Sample = RootSample;
        if (framesAndRefs.RootSpectrum != null)
            RootSample.SamplePath.SetAverageProfile(framesAndRefs.RootSpectrum);
        else if (root != null && !frames.Empty && workflowInfo.AnalyseTree?.Root != null &&
                 workflowInfo.AnalyseTree.IsCalculateAverageOnRootDescriptors())
            RootSample.SamplePath.SetAverageProfiles(frames.CalculateAverages(baseArea));

        if (root != null)
            Evaluate(root, RootSample, baseArea, frameNumber);
    }

    /// <summary>
    /// Evaluates the whole tree on the given area, counting lines from 0.
    /// </summary>
    public void AnalyseRoot(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea)
    {
        Analyse(framesAndRefs, 0, baseArea);
    }

    private void Evaluate(FunctionTreeNode node, Sample sample, ISpatialObject area, long frameNumber)
    {
        node.CalculateDescriptors(new Dictionary<AbstractBreezeFunction, float[]>(), sample, FrameAndRefs, area);

        if (workflowInfo.CallActions)
            PerformActions(node, sample, area);

        foreach (var segmentationNode in SegmentationNode.GetChildSegmentationNodes(node))
        {
            if (!segmentationNode.Enabled ||
                segmentationNode.Function is CameraSegmentation camera && !camera.Support(workflowInfo))
                continue;

            var segmentation = (AbstractSegmentation)segmentationNode.Function;
            var objects = segmentation.Perform(FrameAndRefs, area, segmentationNode.Id);
            FoundSamples |= segmentation.Segmented(objects.Count > 0);
            var port = segmentationNode.GetDefaultPort();
            foreach (var obj in objects)
            {
                var child = new Sample();
                child.Clear(obj, frameNumber, segmentationNode.Id);
                obj.Resolution = resolution.Value;
                obj.Sample = child;
                sample.AddChild(child);
                if (segmentation.CalculateAverages)
                    child.SamplePath.SetAverageProfiles(FrameAndRefs.Frames.CalculateAverages(obj));
                if (port != null)
                    Evaluate(port, child, obj, frameNumber);
            }
        }
    }

    /// <summary>
    /// Runs the actions below the node (not below a segmentation) once its descriptors are known.
    /// </summary>
    private void PerformActions(FunctionTreeNode node, Sample sample, ISpatialObject area)
    {
        foreach (var child in node.ChildList)
        {
            if (!child.Enabled || child is SegmentationNode)
                continue;
            if (child is ActionNode action)
                action.Perform(action, sample, FrameAndRefs, area);
            PerformActions(child, sample, area);
        }
    }
}
