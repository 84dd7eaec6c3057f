/*
 * Counts the leaf samples beneath a sample, with one special case for the root. A root returns its
 * direct child count, or 1 when it has none, and does not recurse. Any other sample sums the
 * leaves in its subtree. For example, a non-root sample whose children are one leaf and one sample
 * with 3 leaves yields 4.
 */
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary;

public class CountSamplesDescriptor : AbstractDescriptor
{
    public class DescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new CountSamplesDescriptor(this);

        // The name of the function, what will be display in the editor
        public override string Name => "CountSamples";
    }

    public CountSamplesDescriptor(AbstractBreezeFunctionInfo info) : base(info)
    {
        AddOutput("count");
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        return [CountRecursive(sample)];
    }
    
    private static int CountRecursive(Sample sample)
    {
        // Root
        if (sample.IsRoot)
        {
            // Only direct children are counted here, so a root with 2 children that each have 5
            // children yields 2, not 10.
            return sample.ChildCount == 0 ? 1 : sample.ChildCount;
        }
        
        // A non-root sample with no children counts as one.
        if (sample.ChildCount == 0)
        {
            return 1;
        }
        var count = 0;
        foreach (var s in sample.ChildList)
        {
            count += CountRecursive(s);
        }
        return count;
    }
}
