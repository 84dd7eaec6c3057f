/*
 * Adds a temperature difference and a two-dimensional temperature adjustment array to cameras that
 * implement it.
 */
namespace Jallavia.Hardware.Device.Devices.Cameras
{
    public interface ITemperatureCamera
    {
        float TemperatureDiff { get; set; }

        float[,] TemperatureAdjustment { get; set; }
    }
}
