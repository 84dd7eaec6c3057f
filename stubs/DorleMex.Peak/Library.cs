// Stand-in for the DorleMex Peak camera SDK: library start/stop and the device manager, which lists
// the one emulated camera (EmulatedCamera) once a producer library is added and Update is called.
// Closing the library closes the device manager and every device opened through it; node and stream
// calls on them then fail with PEAK_RETURN_CODE_NOT_INITIALIZED.
using DorleMex.Peak.API.Core;

namespace DorleMex.Peak.API;

public static class Library
{
    private static readonly Lock Gate = new();
    private static bool _initialized;

    public static void Initialize()
    {
        lock (Gate)
        {
            _initialized = true;
        }
    }

    /// <summary>Closes the library; a second Close does nothing.</summary>
    public static void Close()
    {
        lock (Gate)
        {
            if (!_initialized)
            {
                return;
            }

            _initialized = false;
            DeviceManager.CloseCurrent();
            EmulatedCamera.Instance.Close();
        }
    }

    public static string Version() => "1.0.0 (stand-in)";

    internal static void EnsureInitialized()
    {
        if (!Volatile.Read(ref _initialized))
        {
            throw new InvalidOperationException("PEAK_RETURN_CODE_NOT_INITIALIZED: the library is not initialized");
        }
    }
}

public delegate void DeviceFoundHandler(object sender, DeviceDescriptor foundDevice);

public delegate void DeviceLostHandler(object sender, string deviceKey);

public delegate void DeviceDisconnectedHandler(object sender, DeviceDescriptor disconnectedDevice);

public delegate void DeviceReconnectedHandler(object sender, DeviceDescriptor reconnectedDevice,
    DeviceReconnectInformation reconnectInformation);

public sealed class DeviceManager : IDisposable
{
    public enum UpdatePolicy
    {
        ScanEnvironmentForProducerLibraries,
        DiscardIncompleteDevices
    }

    private static readonly Lock Gate = new();
    private static DeviceManager _current;

    private readonly List<string> _producers = [];
    private readonly List<DeviceDescriptor> _devices = [];
    private bool _disposed;

    private DeviceManager()
    {
    }

    public event DeviceFoundHandler DeviceFoundEvent;

    public event DeviceLostHandler DeviceLostEvent;

    public event DeviceDisconnectedHandler DeviceDisconnectedEvent;

    /// <summary>Raised when a lost device comes back; the emulated camera is never lost.</summary>
    public event DeviceReconnectedHandler DeviceReconnectedEvent;

    /// <summary>The process-wide device manager; a new one after the previous was disposed.</summary>
    public static DeviceManager Instance()
    {
        Library.EnsureInitialized();
        lock (Gate)
        {
            return _current ??= new DeviceManager();
        }
    }

    internal static void CloseCurrent()
    {
        lock (Gate)
        {
            _current?.Dispose();
        }
    }

    /// <summary>Registers a GenTL producer; the emulated camera is reached through the first one.</summary>
    public void AddProducerLibrary(string path)
    {
        EnsureUsable();
        if (!_producers.Contains(path))
        {
            _producers.Add(path);
        }
    }

    /// <summary>Searches the added producers for devices and reports the new ones.</summary>
    public void Update(UpdatePolicy policy, Action<string> errorCallback)
    {
        EnsureUsable();
        if (_producers.Count == 0)
        {
            errorCallback?.Invoke("No producer library added");
            return;
        }

        if (_devices.Count > 0)
        {
            return;
        }

        var descriptor = new DeviceDescriptor(EmulatedCamera.Instance, Path.GetFileName(_producers[0]));
        _devices.Add(descriptor);
        DeviceFoundEvent?.Invoke(this, descriptor);
    }

    public IReadOnlyList<DeviceDescriptor> Devices()
    {
        EnsureUsable();
        return _devices.ToArray();
    }

    public void Dispose()
    {
        lock (Gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _devices.Clear();
            if (_current == this)
            {
                _current = null;
            }
        }
    }

    private void EnsureUsable()
    {
        Library.EnsureInitialized();
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(DeviceManager), "PEAK_RETURN_CODE_INVALID_HANDLE: device manager is closed");
        }
    }
}
