/*
 * Declares the handler shape for a motor run-completed event, taking a sender and plain EventArgs.
 */
using System;

namespace Jallavia.Hardware.Device.Devices.Motors
{
    public delegate void MotorRunCompletedEventHandler(object sender, EventArgs e);
}
