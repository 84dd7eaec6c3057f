/*
 * Declares an action function configured by host, path, username and password text parameters,
 * which its constructor registers on the base function. Init runs the base initialization against
 * the descriptor nodes below the first segmentation port or root, and the nested Info type creates
 * instances under the name OpcUaAction.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;
using System;
using System.Linq;

namespace Jallavia.Breeze.Api.RealTime.Action;

public class OpcUaAction : AbstractActionFunction
{
	private readonly TextParameter ipParameter;

	private readonly TextParameter pathParameter;

	private readonly TextParameter passwordParameter;

	private readonly TextParameter usernameParameter;

    /// <summary>
    /// Info type named OpcUaAction whose CreateFunction returns a new OpcUaAction built from this
    /// info.
    /// </summary>
    public class Info : AbstractActionInfo
	{
		public override string Name => "OpcUaAction";

		public override AbstractBreezeFunction? CreateFunction()
		{
			return new OpcUaAction(this);
		}
	}

	public OpcUaAction(AbstractBreezeFunctionInfo info)
		: base(info)
	{
		AddParameter(ipParameter = new TextParameter("host", ""));
		AddParameter(pathParameter = new TextParameter("path", ""));
		AddParameter(usernameParameter = new TextParameter("username", ""));
		AddParameter(passwordParameter = new TextParameter("password", ""));
	}

	public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
	{
		base.Init(workflow, workflowInfo, node, holder);
		SegmentationNode.GetFirstSegmentationPortOrRoot(node).GetDescriptorNodes(true).FirstOrDefault((DescriptorTreeNode n) => n.Analyse != null && n.Analyse.Method.IsClassification);
	}

	public override void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs? framesAndRefs, ISpatialObject? spatialObject)
	{
	}
}
