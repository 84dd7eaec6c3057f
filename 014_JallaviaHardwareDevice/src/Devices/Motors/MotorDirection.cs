/*
 * Defines NotSet plus two directions. Positive, Right and Up are aliases of Forward; Negative and
 * Left are aliases of Reverse.
 */
namespace Jallavia.Hardware.Device.Devices.Motors
{
    public enum MotorDirection
    {
        NotSet,
        Forward,
        Reverse,
        Positive = Forward,
        Right = Forward,
        Up = Forward,
        Negative = Reverse,
        Left = Reverse
    }
}
