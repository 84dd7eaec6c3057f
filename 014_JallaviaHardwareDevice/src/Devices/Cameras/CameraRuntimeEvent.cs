/*
 * Names the runtime camera events that a camera can list for monitoring and publishing.
 */
namespace Jallavia.Hardware.Device.Devices.Cameras;

public enum CameraRuntimeEvent {
	CameraTemperature,
	TelopsCameraCalibrationStatus,
	MeasurementEnds,
	CalibrationCompleted
}
