/*
 * Splits an index range into equal chunks and runs a delegate on each chunk, one on the calling
 * thread and the rest as tasks, then waits for all of them. The thread count is fixed at
 * construction from the argument or DefaultThreadCount and capped at the processor count.
 * Subclasses can prepare per-chunk state by overriding Init, which Execute calls before any chunk
 * runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Jallavia.Breeze.Api.Util.Type;

public class RtThreader
{
    public static int DefaultThreadCount = 2;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public delegate void DoOpDelegate(bool isMainThread, int start, int end);

    public static readonly int MaxThreads = Environment.ProcessorCount;

    private readonly int _threadCount;
    private DoOpDelegate m_doOp;

    public RtThreader(DoOpDelegate doOp, int threadCount = -1)
    {
        m_doOp = doOp;
        // A negative argument takes DefaultThreadCount, or the processor count when that is
        // negative too.
        _threadCount = threadCount < 0
            ? Math.Min(DefaultThreadCount < 0 ? MaxThreads : DefaultThreadCount, MaxThreads)
            : Math.Min(threadCount, MaxThreads);
    }

    /// <summary>
    /// Processors divided by at most 4: 8 give 2, and 2 give 1.
    /// </summary>
    public static int ThreadOptimum => Environment.ProcessorCount / Math.Min(4, Environment.ProcessorCount);

    public virtual void Execute(int length)
    {
        // With one thread, or with fewer items than threads, the whole range runs on the caller.
        if (_threadCount > 1 && length >= _threadCount)
        {
            int lengthPerThread = length / _threadCount;
            Init(_threadCount, lengthPerThread);
            Task[] otherTasks = new Task[_threadCount - 1];
            for (int i = 0; i < _threadCount - 1; i++)
            {
                int start = lengthPerThread * i, end = lengthPerThread * (i+1);
                ThreadState state = new ThreadState(this, start, end);
                otherTasks[i] = Task.Factory.StartNew(
                    (s) => ((ThreadState)s!).Run(),
                    state, System.Threading.CancellationToken.None, TaskCreationOptions.DenyChildAttach, 
                    TaskScheduler.Default);
            }

            // The caller takes the last chunk plus any remainder: length 10 with 3 threads gives
            // tasks 0 to 3 and 3 to 6, and the caller 6 to 10.
            DoOperation(true, lengthPerThread * (_threadCount - 1), length);
            // A task's exception reaches the caller wrapped in an AggregateException from WaitAll;
            // an exception from the caller's own chunk is thrown before the wait.
            Task.WaitAll(otherTasks);
        }
        else
        {
            Init(1, length);
            DoOperation(true, 0, length);
        }
    }

    protected internal void DoOperation(bool isMainThread, int start, int end)
    {
        m_doOp(isMainThread, start, end);
    }

    protected virtual void Init(int nProcs, int lengthPerThread)
    {
    }

    private readonly struct ThreadState(RtThreader owner, int start, int end)
    {
        public void Run()
        {
            try
            {
                owner.DoOperation(false, start, end);
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                // Task failures are logged here, then rethrown so that the task faults.
                Logger.Error(e);
                throw;
            }
        }
    }
}
