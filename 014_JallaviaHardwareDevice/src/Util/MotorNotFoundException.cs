/*
 * Exception type that only passes its message to the base Exception.
 */
using System;

namespace Jallavia.Hardware.Device.Util
{
    public class MotorNotFoundException : Exception
    {
        public MotorNotFoundException(string msg) : base(msg) { }
    }
}
