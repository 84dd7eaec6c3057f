/*
 * Runs an IWork across a fixed number of Task.Run workers, each repeatedly claiming the next block
 * number with an atomic increment until all blocks are taken, so each block runs at most once.
 * Apply waits for every task to finish. After Dispose cancels the token, workers stop claiming
 * blocks and the wait's cancellation exception is swallowed.
 */
using RealTime.Worker;

namespace Jallavia.Breeze.Api.RealTime.Worker;

public class RtWorkers : IWorkers, IDisposable
{
    private int threads;
    public int Threads => threads;

    private readonly CancellationTokenSource _cts;
    private bool _disposed;

    public RtWorkers(int threads)
    {
        this.threads = threads;
        _cts = new CancellationTokenSource();
    }

    public void Apply(IWork work, int blocks)
    {
        // Starts at -1 so that the first Increment yields block 0.
        var next = -1;
        var tasks = new Task[threads];
        var token = _cts.Token;

        for (int t = 0; t < threads; t++)
        {
            var threadId = t;
            tasks[t] = Task.Run(() =>
            {
                while (true)
                {
                    int block = Interlocked.Increment(ref next);
                    if (block >= blocks || token.IsCancellationRequested)
                        break;

                    work.Perform(threadId, block);
                }
            }, token);
        }

        try
        {
            Task.WaitAll(tasks, token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _cts.Cancel();
        _disposed = true;
    }
}
