/*
 * Holds one serial port name for selection. GetAvailablePorts wraps each name reported by
 * SerialPort.GetPortNames, with IsAuto left false, and ToString shows the name.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Jallavia.Hardware.Device.Devices.Serial {
  public class ComPort {
    public ComPort(string name = null) {
      Name = name;
    }

    public bool IsAuto { get; set; }

    public string Name { get; set; }

    public static IList<ComPort> GetAvailablePorts() {
      return SerialPort.GetPortNames().Select(p => new ComPort {Name = p}).ToList();
    }

    public override string ToString() {
      return Name;
    }
  }
}
