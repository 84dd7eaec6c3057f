/*
 * Keeps threads-1 dedicated worker threads alive, and the calling thread joins them as participant
 * 0 for each batch. Apply publishes the work and the block count, then enters WorkBlocks, where
 * the barrier releases all participants together. Each participant claims blocks by atomically
 * decrementing _blockIndex, and the thread that completes the last block sets _waitFinished, which
 * Apply waits on. Worker threads then loop back into WorkBlocks and wait at the barrier for the
 * next Apply. Dispose cancels, disposes the barrier and interrupts the threads, whose loops end on
 * the resulting exceptions.
 */
using RealTime.Worker;

namespace Jallavia.Breeze.Api.RealTime.Worker
{
    public class RtWorkersWithBarrier : IWorkers
    {
        class Worker
        {
            readonly Thread thread;
            public int Index { get; }
            public long WorkCounter { get; private set; }

            // Needed to signal the thread to stop.
            private bool working = true;

            public Worker(RtWorkersWithBarrier workers, Action<Exception> errorEventHandler, int index)
            {
                Index = index;

                // Exceptions other than disposal or interruption are passed to errorEventHandler
                // and end this thread.
                thread = new Thread(() =>
                {
                    try
                    {
                        while (workers.Working && working)
                        {
                            WorkCounter += workers.WorkBlocks(index);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (ThreadInterruptedException)
                    {
                    }
                    catch (Exception exception)
                    {
                        errorEventHandler(exception);
                    }
                })
                    { Priority = ThreadPriority.AboveNormal, Name = $"RtWorker Thread {index}" };
                thread.Start();
            }

            public void Start()
            {
                thread.Start();
            }

            public void Stop()
            {
                // Interrupt wakes a thread blocked at the barrier; clearing working ends the loop
                // otherwise.
                working = false;
                thread.Interrupt();
            }
        }

        private readonly CancellationTokenSource _cancellationTokenSource = new();

        private readonly Queue<Worker> _workers = new();

        private readonly int _threads;

        private int _blockIndex;

        private int _counter;

        private IWork _work;

        private readonly Barrier _barrier;

        /// <summary>
        /// Spins up to 2047 times before blocking when waited on.
        /// </summary>
        private readonly ManualResetEventSlim _waitFinished = new(false, 2047);

        public RtWorkersWithBarrier(int threads, Action<Exception> errorEventHandler)
        {
            _threads = threads;
            // The barrier starts with one participant for the calling thread and gains one per
            // worker, so it opens only when Apply's thread and every worker arrive; for example,
            // threads 4 gives 3 workers and a barrier of 4.
            _barrier = new Barrier(1);

            for (var i = 1; i < threads; ++i)
            {
                _barrier.AddParticipant();
                _workers.Enqueue(new Worker(this, errorEventHandler, i));
            }
        }

        public int Threads => _threads;

        public int Count => _workers.Count;

        private int WorkBlocks(int thread)
        {
            _barrier.SignalAndWait();

            var numberOfBlocksWorkedThroughByThread = 0;
            // Decrementing from the count hands out blocks from blocks-1 down to 0; a result below
            // zero means another thread took the last block.
            while (_blockIndex > 0)
            {

                int current = Interlocked.Decrement(ref _blockIndex);
                if (current >= 0)
                {
                    _work.Perform(thread, current);
                    ++numberOfBlocksWorkedThroughByThread;
                    // _counter counts completed blocks, so only the thread that finishes the final
                    // block signals, which is not necessarily the one that claimed it.
                    if (Interlocked.Decrement(ref _counter) == 0)
                    {
                        _waitFinished.Set();
                    }
                }
            }

            return numberOfBlocksWorkedThroughByThread;
        }

        public void Apply(IWork work, int blocks)
        {
            _waitFinished.Reset();
            _work = work;
            // Both counters are set before WorkBlocks(0) reaches the barrier, so workers see the
            // new batch once released.
            // The completion counter is set first: a worker still looping from the previous batch
            // may claim a block as soon as _blockIndex is published.
            _counter = blocks;
            Volatile.Write(ref _blockIndex, blocks);

            // We need no threads - just do all the blocks serially.
            if (_workers.Count == 0)
            {
                // With threads of 1 or fewer, no workers exist, and the blocks run on the caller
                // in ascending order.
                for (int i = 0; i < blocks; i++)
                {
                    _work.Perform(0, i);
                }

                return;
            }

            WorkBlocks(0);

            // The wait ends when the last block finishes, or throws OperationCanceledException
            // once Dispose cancels.
            _waitFinished.Wait(_cancellationTokenSource.Token);
        }

        private bool Working => !_cancellationTokenSource.IsCancellationRequested;

        public void Dispose()
        {
            _cancellationTokenSource.Cancel();
            _barrier.Dispose();
            foreach (var worker in _workers.ToArray())
                worker.Stop();
            _workers.Clear();
        }
    }
}
