namespace Jallavia.Hardware.Device.Util
{
    using System;

    /// <summary>
    /// Provides utility methods for executing code with error handling and guaranteed cleanup actions.
    /// </summary>
    /// <remarks>ErrorUtil is useful for scenarios where methods may throw exceptions and require custom
    /// handling, such as logging or recovery, while ensuring that cleanup code always runs. Use the Run method to
    /// wrap operations that may fail, supplying error and finalization delegates as needed. All methods are static and
    /// thread-safe.</remarks>
    public class ErrorUtil
    {
        /// <summary>
        /// Executes the specified method, handling any exceptions with the provided error handler and optionally
        /// running a finalization action.
        /// </summary>
        /// <param name="method">The action to execute.</param>
        /// <param name="onError">The action to invoke if an exception occurs during execution.</param>
        /// <param name="onFinally">An optional action to invoke after execution completes, whether or not an exception occurred.</param>
        public static void Run(Action method, Action<Exception> onError, Action onFinally = null)
        {
            // Exceptions from method are passed to onError and not rethrown, so onError must be
            // non-null. onFinally runs after onError, and still runs if onError itself throws;
            // that exception then reaches the caller.
            try
            {
                method();
            }
            catch (Exception e)
            {
                onError(e);
            }
            finally
            {
                onFinally?.Invoke();
            }
        }
    }
}
