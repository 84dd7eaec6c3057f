/*
 * Names four acquisition states for a camera, beginning with not initialized.
 */
namespace Jallavia.Hardware.Device.Devices.Cameras;

public enum AcquisitionState
{
    NotInitialized,
    Started,
    Ready,
    Stopped
}
