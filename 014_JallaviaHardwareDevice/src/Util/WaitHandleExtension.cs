/*
 * Blocks on the wait handle and, if it is not signalled in time, throws WaitTimeoutException with
 * the timeout appended, such as "Grab (Timeout 00:00:05)".
 */
using System;
using System.Threading;

namespace Jallavia.Hardware.Device.Util
{
    public static class WaitHandleExtension
    {
        public static void WaitOrThrow(this WaitHandle @event, TimeSpan timeout, string timeoutMessage = "")
        {
            if (!@event.WaitOne(timeout))
            {
                throw new WaitTimeoutException($"{timeoutMessage} (Timeout {timeout})");
            }
        }
    }
}
