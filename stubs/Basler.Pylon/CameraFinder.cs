// Stand-in for the Basler pylon .NET SDK (Basler.Pylon): device enumeration and device information.
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace Basler.Pylon;

public static class CameraFinder
{
    /// <summary>Lists the information of every attached camera: the emulated one.</summary>
    public static IEnumerable<ICameraInfo> Enumerate() => EmulatedDevice.All.Select(d => d.Info);
}

public interface IInfo : IReadOnlyDictionary<string, string>
{
}

public interface ICameraInfo : IInfo
{
}

public static class CameraInfoKey
{
    public const string SerialNumber = "SerialNumber";
    public const string UsbDriverTypeName = "UsbDriverTypeName";
    public const string VendorName = "VendorName";
    public const string ModelName = "ModelName";
    public const string NetworkInterfaceIpAddress = "NetworkInterfaceIpAddress";
}

/// <summary>Device properties by key; a key that the device does not have reads as an empty string.</summary>
internal sealed class CameraInfo(Dictionary<string, string> values) : ICameraInfo
{
    public string this[string key] => values.TryGetValue(key, out var v) ? v : "";
    public IEnumerable<string> Keys => values.Keys;
    public IEnumerable<string> Values => values.Values;
    public int Count => values.Count;
    public bool ContainsKey(string key) => values.ContainsKey(key);
    public bool TryGetValue(string key, [MaybeNullWhen(false)] out string value) => values.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
