/*
 * Starts work as a task and attaches a continuation that runs only when the task faults. That
 * continuation passes the innermost exception either to UncaughtExceptionCentral or to a
 * caller-supplied handler. The returned task is the work itself, not the continuation, so awaiting
 * it still observes the fault.
 */
using System.Threading;

namespace Jallavia.Breeze.Api.ErrorHandling
{
    public static class ExceptionHandlingTask
    {
        public static Task Run(Action action, string threadName = null)
        {
            var task = new Task(() =>
            {
                if (!string.IsNullOrEmpty(threadName))
                {
                    // The name is applied only when one is given, to whichever thread runs the
                    // delegate.
                    Thread.CurrentThread.Name = threadName;
                }
                action.Invoke();
            });
            task.ContinueWith(t =>
            {
                // GetBaseException strips the AggregateException wrapper, so the handler sees the
                // innermost exception.
                new UncaughtExceptionCentral().HandleUnhandledException(t.Exception?.GetBaseException());
            }, TaskContinuationOptions.OnlyOnFaulted);
            task.Start();
            return task;
        }

        public static Task Run(Func<Task> action, CancellationToken token = default)
        {
            // Task.Run unwraps the returned task, so faults after the delegate's first await also
            // reach the handler. A cancelled task is not faulted and skips it.
            var task = Task.Run(action, token);
            task.ContinueWith(t =>
            {
                new UncaughtExceptionCentral().HandleUnhandledException(t.Exception?.GetBaseException());
            }, TaskContinuationOptions.OnlyOnFaulted);

            return task;
        }

        public static Task Run(Action<Exception> errorHandler, Action action)
        {
            var task = new Task(action);
            task.ContinueWith(t =>
            {
                // The handler receives the innermost exception. It is not called on success or
                // cancellation.
                errorHandler(t.Exception?.GetBaseException());
            }, TaskContinuationOptions.OnlyOnFaulted);
            task.Start();
            return task;
        }

        public static Task<T> Run<T>(Action<Exception> errorHandler, Func<T> func)
        {
            var task = new Task<T>(func);
            task.ContinueWith(t =>
            {
                errorHandler(t.Exception?.GetBaseException());
            }, TaskContinuationOptions.OnlyOnFaulted);
            task.Start();
            return task;
        }
    }
}
