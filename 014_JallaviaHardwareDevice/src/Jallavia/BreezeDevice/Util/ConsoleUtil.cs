using System;
using NLog;

namespace Jallavia.BreezeDevice.Util
{
    public static class ConsoleUtil
    {
        /// <summary>
        /// Logs the exception as fatal and ends the process with a non-zero exit code.
        /// </summary>
        public static void ExitWithFatalException(Logger logger, Exception exception, string message)
        {
            logger.Fatal(exception, message);
            LogManager.Flush();
            Environment.Exit(1);
        }
    }
}
