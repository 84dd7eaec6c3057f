using System.Runtime.CompilerServices;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Worker;

/// <summary>
/// One unit of blocking work that the workers call once per block.
/// </summary>
public interface IWork
{
    /// <summary>
    ///     Called by a worker thread to perform the blocking work. Invocation of this method will
    ///     be distributed over all threads per the semantics of the {@link IWorkers#apply(Work, int)} method.
    /// </summary>
    /// <param name="thread">the thread where the work was performed; (base-0).</param>
    /// <param name="block">the block (subsets) that any work was performed for; (base-0).</param>
    void Perform(int thread, int block);

    /// <summary>
    /// Adapts a delegate taking a thread index and a block index, in that order, to IWork.
    /// </summary>
    public sealed class DelegateWork : IWork
    {
        private readonly System.Action<int, int> _action;

        public DelegateWork(System.Action<int, int> action)
        {
            _action = action;
        }

        public void Perform(int threadId, int blockIndex)
        {
            _action(threadId, blockIndex);
        }
    }
}
