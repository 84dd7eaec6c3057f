/*
 * Holds the identity of a discovered camera and derives a serial number from its ID.
 */
using static Jallavia.Hardware.Sony.SCRSDK;

namespace Jallavia.Hardware.Sony;

public class SonyCameraDeviceInfo
{
    public SonyCameraDeviceInfo(string id, string model, string connectionType)
    {
        Id = id;
        Model = model;
        ConnectionType = connectionType;
    }

    public string Id { get; }
    
    /// <summary>
    /// Parses the last six ID characters as hex: an ID ending in 00A1B2 gives 41394; an ID shorter
    /// than six characters throws.
    /// </summary>
    public string SerialNumber => Convert.ToUInt32("0x" + Id.Substring(Id.Length - 6, 6), 16).ToString();
    public string Model { get; }
    public string ConnectionType { get; }
}

internal struct CameraDeviceIterationContext
{
    public readonly IntPtr pContext;
    public readonly int nDevices;

    public CameraDeviceIterationContext(IntPtr context, int devices)
    {
        pContext = context;
        nDevices = devices;
    }
}
