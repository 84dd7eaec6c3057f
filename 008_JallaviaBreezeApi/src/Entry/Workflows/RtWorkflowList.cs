/*
 * List type for real-time workflows that adds no behavior.
 */
namespace Jallavia.Breeze.Api.Entry.Workflows;

public class RtWorkflowList : List<RtWorkflow>
{
    public RtWorkflowList() { }
}
