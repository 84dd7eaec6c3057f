/*
 * Declares two small contracts. The first is a static factory that lists the available devices for
 * given arguments. The second holds the dynamic calibration settings: enable flag, line count,
 * threshold and number of saved blocks.
 */
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Hardware.Device.Devices.Cameras
{
    public interface ICameraDevice
    {
        /// <summary>
        /// Because it is static abstract, each implementing type supplies this method. Callers
        /// reach it through a generic type parameter constrained to ICameraDevice, not through an
        /// instance.
        /// </summary>
        static abstract CameraTypeItem[] GetAvailableDevices(CommandArgs args);
    }

    public interface IDynCalInterface
    {
        bool DynCalEnable { get; set; }

        int DynCalLines { get; set; }

        float DynCalThreshold { get; set; }

        int DynCalNbBlockSaved { get; set; }
    }
}
