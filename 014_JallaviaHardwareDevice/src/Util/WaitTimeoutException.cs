/*
 * Exception carrying only a message for a wait that timed out.
 */
using System;

namespace Jallavia.Hardware.Device.Util
{
    public class WaitTimeoutException : Exception {
        public WaitTimeoutException(string message) : base(message) {
        }
    }
}
