/*
 * Tree node for actions that forwards each call to the function it holds, passing its own Index
 * when object modes are collected.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Action;

public class ActionNode : FunctionTreeNode
{
    /// <summary>
    /// Function must be an AbstractActionFunction; any other function makes this cast throw
    /// InvalidCastException.
    /// </summary>
    public void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        ((AbstractActionFunction)Function).Perform(node, sample, framesAndRefs, spatialObject);
    }

    public void AddObjectModes(ISet<ObjectMode> modes)
    {
        Function.AddObjectModes(modes, Index);
    }
}
