/*
 * Gives camera code access to its host runtime: look up a camera by optional id, take and set a
 * dark reference with progress reporting, send named events, and read measurement settings,
 * workspace path and record mode.
 */
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.Device.Devices.Cameras;

public interface IRuntime
{
    ICamera GetCamera(int? cameraId);
    
    void TakeAndSetDarkReference(ICamera camera, IBreezeProgress progress);

    /// <summary>
    /// Callers that pass only a message get the default event name "InitializationEvent", code 6001
    /// and logging on.
    /// </summary>
    void SendEvent(string message, string eventName = "InitializationEvent", int eventCode = 6001,
        bool shouldLog = true);

    IMeasurementSettings MeasurementSettings { get; }

    string WorkspacePath { get; }
    
    RecordMode RecordMode { get; }
}
