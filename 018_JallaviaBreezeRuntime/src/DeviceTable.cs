using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime;

/// <summary>
/// The drivers by class name: how to create each camera and motor, and how to list a camera
/// class's available devices.
/// </summary>
public static class DeviceTable
{
    private static readonly Dictionary<string, (Func<IRuntime, ICamera> Create, Func<CommandArgs, CameraTypeItem[]> Devices)> Cameras =
        new(StringComparer.OrdinalIgnoreCase)
        {
        };

    private static readonly Dictionary<string, Func<MotorDriver>> Motors = new(StringComparer.OrdinalIgnoreCase)
    {
    };

    private static (Func<IRuntime, ICamera>, Func<CommandArgs, CameraTypeItem[]>) Camera<T>(Func<IRuntime, T> create)
        where T : ICamera, ICameraDevice => (runtime => create(runtime), T.GetAvailableDevices);

    public static ICamera CreateCamera(string deviceName, IRuntime runtime) => Find(Cameras, deviceName, "camera").Create(runtime);

    public static CameraTypeItem[] GetAvailableDevices(string deviceName, CommandArgs args) => Find(Cameras, deviceName, "camera").Devices(args);

    public static MotorDriver CreateMotor(string deviceName) => Find(Motors, deviceName, "motor")();

    private static T Find<T>(Dictionary<string, T> table, string deviceName, string kind) =>
        table.TryGetValue(deviceName, out var entry) ? entry : throw new ArgumentException($"No {kind} driver named {deviceName}");
}
