/*
 * Adds an abstract, settable Parent of type TP to the child-list base.
 */
namespace Jallavia.Breeze.Api.Entry
{
    public abstract class ObjectWithChildrenAndParent<TP, TC> : ObjectWithChildren<TC>
    {
        public abstract TP Parent { get; set; }
    }
}
