/*
 * Immutable pairing of a camera runtime event with its text value.
 */
namespace Jallavia.Hardware.Device.Devices.Cameras;

public readonly record struct PropertyEventPayload(CameraRuntimeEvent EventType, string Value);
