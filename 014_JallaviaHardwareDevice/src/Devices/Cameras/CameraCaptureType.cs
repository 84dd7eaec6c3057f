/*
 * Defines three capture types. Every other name is an alias of Snapshot or Linescan, so aliases
 * compare equal to those values.
 */
namespace Jallavia.Hardware.Device.Devices.Cameras;

public enum CameraCaptureType
{
	Snapshot,
	Linescan,
	LineScanBurst,
	Line = Linescan,
	LineScanner = Linescan,
	Area = Snapshot,
	TopView = Snapshot,
	SensorCapture = Snapshot,
	TelopsS = Snapshot,
	Conventional = Snapshot
}
