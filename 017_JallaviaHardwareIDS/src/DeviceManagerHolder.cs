namespace Jallavia.Hardware.IDS;

public sealed class DeviceManagerHolder : IDisposable
{
    #region Properties
    
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private static DeviceManagerHolder _instance;
    private static readonly Lock LockObject = new();

    /// <summary>
    /// This is the number of GetInstance calls not yet matched by Dispose. For example, three
    /// GetInstance calls followed by two Dispose calls leave it at 1, and the manager stays open.
    /// </summary>
    private int _instanceCount;
    #endregion

    #region Constructor
    
    /// <summary>
    /// Constructor that initializes the device manager
    /// It is also resgistering the following event handler:
    /// - found-device
    /// - lost-device
    /// - disconnect-device
    /// </summary>
    private DeviceManagerHolder()
    {
        // The library must be initialized before DeviceManager.Instance() or any other API call is
        // made.
        DorleMex.Peak.API.Library.Initialize();

        Logger.Debug("Initializing DeviceManager");
        // Create Device manager
        DeviceManager = DorleMex.Peak.API.DeviceManager.Instance();

        // Register device events callback
        var eventSource = DorleMex.Peak.API.DeviceManager.Instance();
        eventSource.DeviceFoundEvent += OnDeviceFound;
        eventSource.DeviceLostEvent += OnDeviceLost;
        eventSource.DeviceDisconnectedEvent += OnDeviceDisconnected;

        // Add necessary producer libraries to the path.
        DeviceManager.AddProducerLibrary(Path.Join(AppContext.BaseDirectory, "ids_gevgentl.cti"));
        // Each producer file is looked up next to the application binaries.
        DeviceManager.AddProducerLibrary(Path.Join(AppContext.BaseDirectory, "ids_gevgentlk.cti"));
        DeviceManager.AddProducerLibrary(Path.Join(AppContext.BaseDirectory, "ids_u3vgentlk.cti"));
        DeviceManager.AddProducerLibrary(Path.Join(AppContext.BaseDirectory, "ids_ueyegentl.cti"));

        // Update the device manager.
        // The DeviceManager.Update() call affects all producer libraries loaded to the DeviceManager.
        // When calling DeviceManager.Update(), all devices of all added producer libraries are found.
        // e.g. cameras and de-/multiplexer
        DeviceManager.Update(DorleMex.Peak.API.DeviceManager.UpdatePolicy.DiscardIncompleteDevices,
            msg => { Logger.Warn("DeviceManager.Update() Error callback: " + msg); });
    }

    private static void OnDeviceListChanged(object sender)
    {
        Logger.Debug("Device-List-Changed-Callback");
    }

    private static void OnDeviceFound(object sender, DorleMex.Peak.API.Core.DeviceDescriptor foundDevice)
    {
        Logger.Debug("Found-Device-Callback: Key=" + foundDevice.Key());
    }

    private static void OnDeviceLost(object sender, string deviceKey)
    {
        Logger.Debug("Lost-Device-Callback: Key=" + deviceKey);
    }

    private static void OnDeviceDisconnected(object sender, DorleMex.Peak.API.Core.DeviceDescriptor disconnectedDevice)
    {
        Logger.Debug("Disconnected-Device-Callback: Key=" + disconnectedDevice.Key());
    }
    
    #endregion

    #region Static
    /// <summary>
    /// Returns the singelton instance of <see cref="DeviceManagerHolder"/>
    /// </summary>
    /// <returns></returns>
    public static DeviceManagerHolder GetInstance()
    {
        // The lock ensures that only one caller runs the constructor, which initializes the
        // library and loads the producer libraries, and that the count is bumped under the lock
        // so that it cannot race a teardown of the last reference.
        using (LockObject.EnterScope())
        {
            // Initialize Device manager
            // The instance must be closed before the program ends using Close()
            _instance ??= new();
            
            // If we want to track the amount of references to this within our application
            Interlocked.Increment(ref _instance._instanceCount);
            return _instance;
        }
    }

    #endregion

    /// <summary>
    /// Returns the instance of the device manager
    /// </summary>
    public DorleMex.Peak.API.DeviceManager DeviceManager { get; }

    /// <summary>
    /// Amount of usage by this application
    /// </summary>
    public int InstanceCount => Interlocked.CompareExchange(ref _instanceCount, 0, 0);
    
    /// <summary>
    /// Releases the instance of the device manager
    /// The InstanceCount decrement is tracking how many times this instance is used.
    /// To fully close the instance it needs to be disposed equivalent to the times
    /// this was accessed using the static method GetInstance()
    /// </summary>
    private void ReleaseInstance()
    {
        // Decrement instance usage counter
        if (Interlocked.Decrement(ref _instanceCount) > 0)// Do not release library if other instances are using it.
        {
            // only closing 1 instance with several usages
            return;
        }

        // The counter reached zero, so this caller held the last reference. The lock keeps the
        // teardown from overlapping a GetInstance call that would otherwise construct a new holder
        // mid-shutdown.
        using (LockObject.EnterScope())
        {
            // instance already dispoed, has never been set, or was taken again meanwhile
            if (_instance == null || Interlocked.CompareExchange(ref _instanceCount, 0, 0) > 0)
                return;
            
            // Close device manager
            Logger.Debug("Releasing DeviceManager");
            // Handlers are detached before the manager is disposed so that no device callback
            // reaches this holder once teardown has begun.
            DeviceManager.DeviceDisconnectedEvent -= OnDeviceDisconnected;
            DeviceManager.DeviceFoundEvent -= OnDeviceFound;
            DeviceManager.DeviceLostEvent -= OnDeviceLost;
            DeviceManager.Dispose();
            // The library is closed only after the device manager is disposed, reversing the order
            // used in the constructor.
            DorleMex.Peak.API.Library.Close();

            // Clearing the field lets the next GetInstance call build a fresh holder and
            // initialize the library again.
            _instance = null;
        }
    }

    /// <summary>
    /// Each Dispose call releases one GetInstance reference. The shared manager closes only when
    /// the count drops to zero.
    /// </summary>
    public void Dispose() => ReleaseInstance();
}
