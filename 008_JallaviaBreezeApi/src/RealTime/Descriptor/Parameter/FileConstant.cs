/*
 * Names the kinds of file a descriptor parameter can refer to.
 */
namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

public enum FileConstant
{
    Workspace,
    Record,
    Play,
    Workflow
}
