using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Jallavia.Breeze.Api.ErrorHandling;

namespace Jallavia.Hardware.Dorvolor
{
  /// <summary>
  /// Guards access to Dorvolor SDK, which is funny with threads (NEEDS 'STA (Single Thread Apartment)').
  /// https://stackoverflow.com/questions/1027271/how-to-pick-an-sta-thread-for-dealing-with-com-objects-in-c-sharp
  /// </summary>
  public sealed class SpecSensorThread
  {
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// A lazy singleton, so only one SpecSensor thread is ever created and started.
    /// </summary>
    private static readonly Lazy<SpecSensorThread> LazyInstance = new(() => new SpecSensorThread());
    public static SpecSensorThread Instance => LazyInstance.Value;

    /// <summary>
    /// Request to perform actions on the Dorvolor SDK, should use these when you need to call it.
    /// </summary>
    private sealed class Request
    {
      /// <summary>
      /// A request moves from Pending to exactly one of Running or Cancelled. The compare-exchange
      /// in Execute and WaitForResult decides which side wins.
      /// </summary>
      private const int Pending = 0;
      private const int Running = 1;
      private const int Cancelled = 2;

      private readonly Func<object?> _work;
      private readonly TaskCompletionSource<object?> _completion;
      private int _state;

      public Request(Func<object?> work)
      {
        _work = work;
        // Continuations run asynchronously, so code awaiting the result never runs on the
        // SpecSensor thread inside TrySetResult.
        _completion = new TaskCompletionSource<object?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
      }

      /// <summary>
      /// Executes this in the SpecSensor thread.
      /// </summary>
      public void Execute()
      {
        // Skips the work when the caller already timed out and marked the request Cancelled.
        if (Interlocked.CompareExchange(ref _state, Running, Pending) != Pending) return;
        try { _completion.TrySetResult(_work()); }
        catch (Exception ex) { _completion.TrySetException(ex); }
      }

      /// <summary>
      /// Wait for other thread to take the job and return its value back to us.
      /// 
      /// If the request has already been taken when the timeout expires, it waits until it is done.
      /// </summary>
      public object? WaitForResult(TimeSpan timeout)
      {
        if (!WaitQuietly(timeout))
        {
          // The timeout error is raised only if the request was never taken. Once the request is
          // Running, the caller waits with no limit, because the SDK call cannot be abandoned
          // halfway.
          if (Interlocked.CompareExchange(ref _state, Cancelled, Pending) == Pending)
            throw new CodedException(CodedMessage.DorvolorError,
              $"The camera did not handle the request within {timeout.TotalSeconds:F0} s");

          // The request is already running on the SpecSensor thread, it must finish its job first.
          WaitQuietly(Timeout.InfiniteTimeSpan);
        }
        // GetAwaiter().GetResult() rethrows the original exception from the work, not an
        // AggregateException.
        return _completion.Task.GetAwaiter().GetResult();
      }

      /// <summary>
      /// Waits for completion; a faulted request ('AggregateException') counts as completed.
      /// </summary>
      private bool WaitQuietly(TimeSpan timeout)
      {
        try { return _completion.Task.Wait(timeout); }
        catch (AggregateException) { return true; }
      }
    }

    private readonly BlockingCollection<Request> _requests = new();
    private readonly Thread _thread;
    private Func<TimeSpan>? _pump;

    private SpecSensorThread()
    {
      // Background thread, so it never keeps the process alive on exit.
      _thread = new Thread(Run) { IsBackground = true, Name = "SpecSensor" };
      // The apartment state must be set before Start. STA only exists on Windows.
      if (OperatingSystem.IsWindows())
        _thread.SetApartmentState(ApartmentState.STA);
      _thread.Start();
    }

    public bool IsCurrentThread => ReferenceEquals(Thread.CurrentThread, _thread);

    /// <summary>
    /// Dorvolor handling thread, all calls to the SDK must use these when there are multi-threaded environment.
    /// 
    /// T = return value type.
    /// </summary>
    public T Invoke<T>(Func<T> work, TimeSpan? timeout = default)
    {
      // Must run immediately, or there is a deadlock when we call it
      // while already being on the device thread.
      if (IsCurrentThread) return work();
      // Wraps the typed work so every request can share the object-returning completion.
      var r = new Request(() => work());
      _requests.Add(r);
      // Without a timeout argument, the caller waits at most DefaultTimeout (15 s) for the thread
      // to pick up the request.
      return (T)r.WaitForResult(timeout ?? DefaultTimeout)!;
    }

    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);
    public void Invoke(Action work, TimeSpan? timeout = default) =>
        Invoke<object?>(() => { work(); return null; }, timeout);

    /// <summary>
    /// Registers the acquisition pump from the calling SpecSensor thread. The pump should do a
    /// bounded piece of work per call and return how long to wait for new requests before the
    /// next pump round.
    /// Returning TimeSpan.Zero while busy means "do not wait, come back immediately".
    /// </summary>
    public void SetPump(Func<TimeSpan> pump)
    {
      ThrowIfNotCurrentThread();
      _pump = pump;
    }

    /// <summary>
    /// Back to blocking waits for requests.
    /// </summary>
    public void ClearPump()
    {
      ThrowIfNotCurrentThread();
      _pump = null;
    }

    private void ThrowIfNotCurrentThread()
    {
      if (!IsCurrentThread) throw new InvalidOperationException("Must be called on the SpecSensor thread");
    }

    private void Run()
    {
      while (true)
      {
        try
        {
          // No pump: block until a request arrives.
          if (_pump == null)
          {
            _requests.Take().Execute();
            continue;
          }

          // First drain the requests that were waiting when this round began.
          var pending = _requests.Count;
          while (--pending >= 0 && _requests.TryTake(out var queued))
            queued.Execute();

          // A drained request may have called ClearPump, so the pump is checked again.
          if (_pump == null) continue;

          // Then one bounded piece of work, and wait for the next request no longer than the
          // pump asks for. Zero means do not wait, go around the loop and drain first.
          var wait = _pump();
          // A zero or negative wait skips the blocking TryTake entirely.
          if (wait > TimeSpan.Zero && _requests.TryTake(out var next, wait))
            next.Execute();
        }
        catch (Exception e)
        {
          // The loop must outlive any single request.
          Logger.Error(e, "Unhandled error on the SpecSensor thread");
        }
      }
    }
  }
}
