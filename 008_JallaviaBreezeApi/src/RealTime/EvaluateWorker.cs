/*
 * Runs evaluation jobs one at a time on a single background thread that drains a blocking queue,
 * so callers only enqueue and wait. QueueJob resets a shared finished event and may drop the
 * oldest queued jobs to respect the capacity. The worker sets the event again once the queue is
 * empty or its loop ends. WaitOrThrow blocks on that event. StopAndWaitUntilFinished closes the
 * queue and joins the thread, and Dispose calls it before disposing the queue. Worker exceptions
 * reach the caller through the thread wrapper's throw checks.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Threads;
using Jallavia.Hardware.Device.Diagnostic;

namespace Jallavia.Breeze.Api.RealTime;

public class EvaluateWorker : IDisposable
{
    private readonly BlockingCollection<EvaluateJob> _objectQueue = new();
    private readonly ExceptionHandlingThread _thread;
    /// <summary>
    /// Starts signalled, so WaitOrThrow returns at once when nothing has been queued yet.
    /// </summary>
    private readonly ManualResetEventSlim _waitFinished = new(true, 2047);
    /// <summary>
    /// Frame counter passed to the object logger; only the worker thread changes it.
    /// </summary>
    private long _objectNumber;
    private bool _isDisposed;
    
    /// <summary>
    /// Zero or less leaves the queue unbounded; a positive value caps how many jobs wait at once.
    /// </summary>
    public int WorkerQueueCapacity { get; init; }

    public EvaluateWorker(Util.Type.Resolution resolution, ExceptionHandlingThread.ThreadExceptionCallback exceptionCallback, Entry.Workflows.WorkflowInfo workflowInfo)
    {
        var oLogger = DiagnosticManager.GetInstance().ObjectLogger;

        var stopWatch = new Stopwatch();
        _thread = new ExceptionHandlingThread(GetType().Name, () =>
        {
            try
            {
                while (!_objectQueue.IsCompleted)
                {
                    var job = _objectQueue.Take();

                    stopWatch.Restart();
                    job.DoJob(resolution, workflowInfo);

                    oLogger.OnFrame(_objectNumber++, _objectQueue.Count, stopWatch.Elapsed.Ticks); 
                    // Set only once the queue is empty, so a waiter does not wake while later jobs
                    // are still queued.
                    if (_objectQueue.Count == 0)
                    {
                        _waitFinished.Set();
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // Occurs when disposing the object queue
            }
            finally
            {
                _waitFinished.Set();
            }
        }, exceptionCallback);
        _thread.Start();
    }

    public void QueueJob(EvaluateJob analyseJob)
    {
        // The reset comes before the add, so the worker's Set after draining this job always
        // follows it. Resetting after the add could cancel that Set and leave waiters blocked with
        // an empty queue.
        _waitFinished.Reset();
        _thread.ThrowIfExceptionHasOccurred();

        if (WorkerQueueCapacity > 0 && _objectQueue.Count >= WorkerQueueCapacity)
        {
            // Makes room for the new job. With capacity 4 and 5 queued, overflow is 2, leaving 3,
            // so the queue holds 4 after the add. Dropped jobs are the oldest and are cleaned up
            // instead of run.
            var overflow = _objectQueue.Count - WorkerQueueCapacity + 1;

            for (var i = 0; i < overflow; ++i)
            {
                if (!_objectQueue.TryTake(out var obj))
                {
                    break;
                }
                obj.CleanUp();
            }
        }

        // Once adding is completed, the job is not queued and no error is raised.
        if (!_objectQueue.IsAddingCompleted)
        {
            _objectQueue.Add(analyseJob);
        }
    }

    public void WaitOrThrow(CancellationToken token)
    {
        _thread.ThrowIfExceptionHasOccurred();
        _waitFinished.Wait(token);
    }

    public void StopAndWaitUntilFinished()
    {
        // The worker still runs the remaining jobs; Take then throws on the completed, empty queue
        // and the loop ends.
        _objectQueue.CompleteAdding();
        _thread.JoinOrThrow();
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                StopAndWaitUntilFinished();
            }

            // The queue is disposed even when called without disposing, after the worker has been
            // joined in the disposing path.
            _objectQueue.Dispose();
            _isDisposed = true;
        }
    }
		
    // This code added to correctly implement the disposable pattern.
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
