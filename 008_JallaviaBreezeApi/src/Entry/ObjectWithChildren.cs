/*
 * Base type exposing a child list that only subclasses can assign, plus the list's count.
 */
namespace Jallavia.Breeze.Api.Entry
{
    public class ObjectWithChildren<T>
    {
        public virtual IList<T> ChildList { get; protected set; }

        public int ChildCount => ChildList.Count;
    }
}
