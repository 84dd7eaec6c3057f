/*
 * Swaps Forward and Reverse; every other value, NotSet included, maps to NotSet.
 */
namespace Jallavia.Hardware.Device.Devices.Motors
{
	public static class MotorDirectionExtensions
	{
		public static MotorDirection Inverse(this MotorDirection direction)
		{
			switch (direction)
			{
				case MotorDirection.Forward:
					return MotorDirection.Reverse;

				case MotorDirection.Reverse:
					return MotorDirection.Forward;


				default:
					return MotorDirection.NotSet;
			}

		}
	}
}
