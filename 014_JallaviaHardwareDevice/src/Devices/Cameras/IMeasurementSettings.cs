/*
 * Exposes a single measurement setting: the maximum drift allowed between multiple cameras.
 */
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.Device.Devices.Cameras
{
    public interface IMeasurementSettings
    {
        int MultiCameraMaxAllowedDrift { get; }
    }
}
