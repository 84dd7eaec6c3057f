/*
 * Routes unhandled exceptions, from the AppDomain event and from direct calls, to one registered
 * handler, or logs them at Error when none is registered. The static constructor subscribes to
 * AppDomain.UnhandledException the first time the type is used, so the domain hook is not active
 * before then.
 */
namespace Jallavia.Breeze.Api.ErrorHandling
{
    public class UncaughtExceptionCentral
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A single shared handler: registering again replaces the previous one, and registering
        /// null restores default logging.
        /// </summary>
        private static Action<Exception> _currentDomainUnhandledException;

        static UncaughtExceptionCentral()
        {
            AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
        }

        public static void RegisterDomainUncaughtExceptionHandler(Action<Exception> currentDomainUnhandledException)
        {
            _currentDomainUnhandledException = currentDomainUnhandledException;
        }

        public void HandleUnhandledException(Exception exception)
        {
            if (_currentDomainUnhandledException != null)
            {
                _currentDomainUnhandledException(exception);
            }
            else
            {
                // Wraps the exception so the default path can reuse the event-based logging, with
                // IsTerminating set to false.
                DefaultCurrentDomainUnhandledException(new UnhandledExceptionEventArgs(exception, false));
            }
        }

        public static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (_currentDomainUnhandledException != null)
            {
                _currentDomainUnhandledException((Exception)e.ExceptionObject);
            }
            else
            {
                DefaultCurrentDomainUnhandledException(e);
            }
        }

        private static void DefaultCurrentDomainUnhandledException(UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so values that are not exceptions are logged
            // through their string form.
            if (e.ExceptionObject is Exception ex)
            {
                Logger.Error(ex, "Uncaught exception");
            }
            else
            {
                Logger.Error($"Uncaught exception that was not an exception but.. {e.ExceptionObject}");
            }
        }
    }
}
