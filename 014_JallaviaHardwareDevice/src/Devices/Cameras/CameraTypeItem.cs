/*
 * Pairs a device id with a display name, and shows both only when they differ.
 */
namespace Jallavia.Hardware.Device.Devices.Cameras;

public readonly record struct CameraTypeItem(string Id, string DisplayName)
{
    public CameraTypeItem(string id) : this(id, id)
    {
    }

    /// <summary>
    /// For example, ("cam1", "Left") prints "Left (cam1)", while ("cam1") prints just "cam1".
    /// </summary>
    public override string ToString() => DisplayName != Id ? $"{DisplayName} ({Id})" : Id;
}
