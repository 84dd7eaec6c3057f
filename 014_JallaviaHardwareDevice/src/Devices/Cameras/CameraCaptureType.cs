namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// How a camera delivers frames.
/// </summary>
public enum CameraCaptureType
{
	Snapshot,
	Linescan,
	LineScanBurst
}
