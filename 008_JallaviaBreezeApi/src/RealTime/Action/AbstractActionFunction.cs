/*
 * Base for action functions in the function tree. An action returns no value and runs for its side
 * effect when Perform is called with the node, the sample, the frames and refs, and the spatial
 * object.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Action;

public abstract class AbstractActionFunction : AbstractBreezeFunction
{
    protected AbstractActionFunction(AbstractBreezeFunctionInfo info) : base(info)
    {
    }

    public abstract void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject);
}
