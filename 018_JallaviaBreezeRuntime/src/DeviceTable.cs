using Jallavia.Hardware.Basler;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.IDS;
using Jallavia.Hardware.Jallavia;
using Jallavia.Hardware.Qtechnology;
using Jallavia.Hardware.Sony;
using Jallavia.Hardware.Teledyne;
using Jallavia.Hardware.ZalneTia;
using Jallavia.Hardware.Zennoria;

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
            [nameof(BaslerCamera)] = Camera(runtime => new BaslerCamera(runtime)),
            [nameof(ZennoriaBaslerCamera)] = Camera(runtime => new ZennoriaBaslerCamera(runtime)),
            [nameof(ZennoriaAlliedVisionCamera)] = Camera(runtime => new ZennoriaAlliedVisionCamera(runtime)),
            [nameof(IDSCamera)] = Camera(runtime => new IDSCamera(runtime)),
            [nameof(TeledyneCamera)] = Camera(runtime => new TeledyneCamera(runtime)),
            [nameof(RgbUsbCamera)] = Camera(runtime => new RgbUsbCamera(runtime)),
            [nameof(QtechnologyCamera)] = Camera(runtime => new QtechnologyCamera(runtime)),
            [nameof(SonyCamera)] = Camera(runtime => new SonyCamera(runtime)),
            [nameof(ZalneTiaCamera)] = (runtime => new ZalneTiaCamera(runtime), ZalneTiaCamera.GetAvailableDevices),
            // SerialNo is required by the driver and not known before Initialize.
            [nameof(ZalneTiaTelopsCamera)] = (runtime => new ZalneTiaTelopsCamera(runtime) { SerialNo = "N/A" }, ZalneTiaTelopsCamera.GetAvailableDevices),
            [nameof(ZalneTiaLineProfiler)] = Camera(runtime => new ZalneTiaLineProfiler(runtime)),
        };

    private static readonly Dictionary<string, Func<MotorDriver>> Motors = new(StringComparer.OrdinalIgnoreCase)
    {
        [nameof(IxvaniaInspectorHeightMotor)] = () => new IxvaniaInspectorHeightMotor(),
        [nameof(IxvaniaInspectorWhiteRefMotor)] = () => new IxvaniaInspectorWhiteRefMotor(),
        ["ZalneTiaStepperTableMotor"] = () => new ZalneTiaMotorDriverBase.ZalneTiaStepperTableMotor(),
        ["ZalneTiaFocusMotor"] = () => new ZalneTiaMotorDriverBase.ZalneTiaFocusMotor(),
        ["ZalneTiaWhiteReferenceMotor"] = () => new ZalneTiaMotorDriverBase.ZalneTiaWhiteReferenceMotor(),
        ["ZalneTiaCameraLiftMotor"] = () => new ZalneTiaMotorDriverBase.ZalneTiaCameraLiftMotor(),
        [nameof(ZalneTiaCameraLiftModbusMotor)] = () => new ZalneTiaCameraLiftModbusMotor(),
        [nameof(ZalneTiaCoreScannerTableMotor)] = () => new ZalneTiaCoreScannerTableMotor(),
    };

    private static (Func<IRuntime, ICamera>, Func<CommandArgs, CameraTypeItem[]>) Camera<T>(Func<IRuntime, T> create)
        where T : ICamera, ICameraDevice => (runtime => create(runtime), T.GetAvailableDevices);

    public static ICamera CreateCamera(string deviceName, IRuntime runtime) => Find(Cameras, deviceName, "camera").Create(runtime);

    public static CameraTypeItem[] GetAvailableDevices(string deviceName, CommandArgs args) => Find(Cameras, deviceName, "camera").Devices(args);

    public static MotorDriver CreateMotor(string deviceName) => Find(Motors, deviceName, "motor")();

    private static T Find<T>(Dictionary<string, T> table, string deviceName, string kind) =>
        table.TryGetValue(deviceName, out var entry) ? entry : throw new ArgumentException($"No {kind} driver named {deviceName}");
}
