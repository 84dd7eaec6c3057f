/*
 * Holds MotorDriver instances keyed by name and adds helpers to list, look up and dispose them.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jallavia.Hardware.Device.Devices.Motors
{
	public class InitializedMotors : Dictionary<string, MotorDriver>
	{
		public List<MotorDriver> Motors =>
		Values.ToList();

		public MotorDriver FirstOrDefault() { return Motors.FirstOrDefault(); }

		public string FindExistingInstance(string deviceName)
		{
			// Matches on the runtime type name and returns the first matching key, or null when
			// none matches.
			return this.FirstOrDefault(keyValuePair => keyValuePair.Value.GetType().Name == deviceName).Key;
		}

		public void Dispose()
		{
			foreach(var keyValuePair in this)
				keyValuePair.Value.Dispose();
			Clear();
		}
	}
}
