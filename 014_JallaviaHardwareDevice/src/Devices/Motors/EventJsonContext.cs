using System.Text.Json.Serialization;

namespace Jallavia.Hardware.Device.Devices.Motors
{
    [JsonSerializable(typeof(MotorDriver.EventMessage))]
    public partial class EventJsonContext : JsonSerializerContext
    {
    }
}
