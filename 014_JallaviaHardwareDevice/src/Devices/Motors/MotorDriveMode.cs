/*
 * Defines four drive modes with fixed values 0 to 3. The remaining names are aliases of Absolute
 * or Homing and compare equal to those values.
 */
namespace Jallavia.Hardware.Device.Devices.Motors
{
    public enum MotorDriveMode
        {
            Relative = 0,
            Absolute = 1,
            Homing = 2,
            Continuous = 3,
            AbsoluteMove = Absolute,
            AbsolutePosition = Absolute,
            Home = Homing,
            Zeroing = Homing,
            PositionAsReferencePoint = Homing
        }
}
