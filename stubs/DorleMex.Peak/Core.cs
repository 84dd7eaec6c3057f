// Stand-in for the DorleMex Peak camera SDK (namespace DorleMex.Peak.API.Core): device descriptors,
// the transport-layer chain (interface, system, port), opened devices with their remote node map,
// data streams and buffers. A data stream hands out its queued buffers filled with frames of the
// emulated camera, paced at the camera's frame or line rate.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DorleMex.Peak.API.Core;

public enum DeviceAccessType
{
    ReadOnly,
    Control,
    Exclusive
}

public enum AcquisitionStartMode
{
    Default
}

public enum AcquisitionStopMode
{
    Default,
    Kill
}

public enum DataStreamFlushMode
{
    DiscardAll
}

public class DeviceDescriptor
{
    private readonly EmulatedCamera _camera;
    private readonly DeviceInterface _interface;

    internal DeviceDescriptor(EmulatedCamera camera, string producer)
    {
        _camera = camera;
        _interface = new DeviceInterface(camera, producer);
    }

    public string Key() => "DEV_" + _camera.SerialNumber;

    public string SerialNumber() => _camera.SerialNumber;

    public DeviceInterface ParentInterface() => _interface;

    public bool IsOpenable(DeviceAccessType accessType) => _camera.OpenedDevice == null;

    public Device OpenDevice(DeviceAccessType accessType)
    {
        Library.EnsureInitialized();
        lock (_camera)
        {
            if (_camera.OpenedDevice != null)
            {
                throw new InvalidOperationException("PEAK_RETURN_CODE_ACCESS_DENIED: device is already open");
            }

            _camera.OpenedDevice = new Device(_camera, _interface);
            return _camera.OpenedDevice;
        }
    }

    public Device OpenedDevice() =>
        _camera.OpenedDevice ?? throw new InvalidOperationException("PEAK_RETURN_CODE_ERROR: device is not open");
}

/// <summary>The network interface the camera is reached through.</summary>
public class DeviceInterface
{
    private readonly ProducerSystem _system;
    private readonly NodeMap _nodeMap;

    internal DeviceInterface(EmulatedCamera camera, string producer)
    {
        _system = new ProducerSystem(producer);
        _nodeMap = camera.InterfaceNodeMap;
    }

    /// <summary>
    /// This is fixed text here, whereas the real call returns the name of the network interface the
    /// camera is reached through.
    /// </summary>
    public string DisplayName() => "Stand-in GigE interface";

    public ProducerSystem ParentSystem() => _system;

    public IReadOnlyList<NodeMap> NodeMaps() => [_nodeMap];
}

/// <summary>The transport layer (GenTL producer) that found the interface.</summary>
public class ProducerSystem
{
    private readonly Port _port;

    internal ProducerSystem(string producer) => _port = new Port(producer);

    public Port Port() => _port;
}

public class Port
{
    private readonly string _modelName;

    internal Port(string modelName) => _modelName = modelName;

    public string ModelName() => _modelName;
}

public class Device : IDisposable
{
    private readonly EmulatedCamera _camera;
    private readonly DeviceInterface _interface;
    private readonly DataStreamDescriptor[] _dataStreams;

    internal Device(EmulatedCamera camera, DeviceInterface parentInterface)
    {
        _camera = camera;
        _interface = parentInterface;
        _dataStreams = [new DataStreamDescriptor(camera)];
    }

    public RemoteDevice RemoteDevice() => new(_camera.NodeMap);

    public DeviceInterface ParentInterface() => _interface;

    public IReadOnlyList<DataStreamDescriptor> DataStreams() => _dataStreams;

    public void Dispose()
    {
        _dataStreams[0].Close();
        lock (_camera)
        {
            if (_camera.OpenedDevice == this)
            {
                _camera.OpenedDevice = null;
            }
        }
    }
}

public class RemoteDevice
{
    private readonly NodeMap _nodeMap;

    internal RemoteDevice(NodeMap nodeMap) => _nodeMap = nodeMap;

    public IReadOnlyList<NodeMap> NodeMaps() => [_nodeMap];
}

public class DataStreamDescriptor
{
    private readonly EmulatedCamera _camera;
    private DataStream _opened;

    internal DataStreamDescriptor(EmulatedCamera camera) => _camera = camera;

    public DataStream OpenDataStream()
    {
        Library.EnsureInitialized();
        if (_opened != null)
        {
            throw new InvalidOperationException("PEAK_RETURN_CODE_ACCESS_DENIED: data stream is already open");
        }

        _opened = new DataStream(_camera, this);
        return _opened;
    }

    public DataStream OpenedDataStream() =>
        _opened ?? throw new InvalidOperationException("PEAK_RETURN_CODE_ERROR: data stream is not open");

    internal void Released(DataStream stream)
    {
        if (_opened == stream)
        {
            _opened = null;
        }
    }

    internal void Close() => _opened?.Dispose();
}

public class DataStream : IDisposable
{
    public const ulong INFINITE_NUMBER = ulong.MaxValue;

    private const uint MinimumBuffers = 3;

    private readonly EmulatedCamera _camera;
    private readonly DataStreamDescriptor _descriptor;
    private readonly List<Buffer> _announced = [];
    private readonly Queue<Buffer> _queued = new();
    private readonly Stopwatch _clock = new();
    private bool _grabbing;
    private bool _killWait;
    private long _delivered;

    internal DataStream(EmulatedCamera camera, DataStreamDescriptor descriptor)
    {
        _camera = camera;
        _descriptor = descriptor;
    }

    /// <summary>
    /// This is fixed at three here, whereas a real stream reports the minimum that its
    /// transport-layer producer asks for.
    /// </summary>
    public uint NumBuffersAnnouncedMinRequired() => MinimumBuffers;

    public IReadOnlyList<Buffer> AnnouncedBuffers()
    {
        lock (_queued)
        {
            return _announced.ToArray();
        }
    }

    public Buffer AllocAndAnnounceBuffer(uint size)
    {
        Library.EnsureInitialized();
        var buffer = new Buffer(size);
        lock (_queued)
        {
            _announced.Add(buffer);
        }

        return buffer;
    }

    public void RevokeBuffer(Buffer buffer)
    {
        lock (_queued)
        {
            if (_grabbing)
            {
                throw new InvalidOperationException("PEAK_RETURN_CODE_ERROR: buffers cannot be revoked while grabbing");
            }

            if (_announced.Remove(buffer))
            {
                buffer.Free();
            }
        }
    }

    public void QueueBuffer(Buffer buffer)
    {
        lock (_queued)
        {
            if (!_announced.Contains(buffer))
            {
                throw new InvalidOperationException("PEAK_RETURN_CODE_INVALID_ARGUMENT: buffer is not announced");
            }

            _queued.Enqueue(buffer);
            Monitor.PulseAll(_queued);
        }
    }

    public void Flush(DataStreamFlushMode mode)
    {
        lock (_queued)
        {
            _queued.Clear();
        }
    }

    public void StartAcquisition() => StartAcquisition(AcquisitionStartMode.Default, INFINITE_NUMBER);

    /// <summary>
    /// Mode and numberOfImages are ignored here, so the stream grabs until it is stopped, whereas a
    /// real stream stops on its own after numberOfImages buffers.
    /// </summary>
    public void StartAcquisition(AcquisitionStartMode mode, ulong numberOfImages)
    {
        Library.EnsureInitialized();
        lock (_queued)
        {
            _grabbing = true;
            _delivered = 0;
            _clock.Restart();
        }
    }

    public void StopAcquisition() => StopAcquisition(AcquisitionStopMode.Default);

    /// <summary>
    /// Kill behaves like Default here, whereas in the real library it aborts a transfer that is
    /// under way instead of letting it finish.
    /// </summary>
    public void StopAcquisition(AcquisitionStopMode mode)
    {
        lock (_queued)
        {
            _grabbing = false;
            Monitor.PulseAll(_queued);
        }
    }

    public bool IsGrabbing()
    {
        lock (_queued)
        {
            return _grabbing;
        }
    }

    /// <summary>
    /// Waits for the next frame of the camera and returns the oldest queued buffer filled with it. A
    /// frame is due one frame (or line) period after the previous one, and only while the stream
    /// grabs, the camera runs (AcquisitionStart) and no hardware trigger is awaited.
    /// </summary>
    public Buffer WaitForFinishedBuffer(uint timeoutMs)
    {
        var deadline = Stopwatch.StartNew();
        lock (_queued)
        {
            while (true)
            {
                Library.EnsureInitialized();
                if (_killWait)
                {
                    _killWait = false;
                    throw new OperationCanceledException("PEAK_RETURN_CODE_ABORTED: wait was killed");
                }

                var left = timeoutMs - deadline.Elapsed.TotalMilliseconds;
                if (left <= 0)
                {
                    throw new TimeoutException("PEAK_RETURN_CODE_TIMEOUT: no buffer finished in time");
                }

                var ready = _grabbing && _queued.Count > 0 && _camera.IsDelivering;
                if (ready)
                {
                    // Frames are counted only as buffers are handed out, so time spent without a
                    // queued buffer is made up afterwards, where a real camera would drop those
                    // frames. At 30 frames per second, after one second with the queue empty, the
                    // next 30 waits find due at or below zero and return at once.
                    var due = _camera.FramePeriod * (_delivered + 1) - _clock.Elapsed.TotalSeconds;
                    if (due <= 0)
                    {
                        var buffer = _queued.Dequeue();
                        _camera.Render(buffer, _delivered);
                        _delivered++;
                        return buffer;
                    }

                    left = Math.Min(left, due * 1000);
                }

                Monitor.Wait(_queued, TimeSpan.FromMilliseconds(Math.Clamp(left, 1, 50)));
            }
        }
    }

    /// <summary>Makes a waiting (or the next) WaitForFinishedBuffer return with an abort error.</summary>
    public void KillWait()
    {
        lock (_queued)
        {
            _killWait = true;
            Monitor.PulseAll(_queued);
        }
    }

    public void Dispose()
    {
        lock (_queued)
        {
            _grabbing = false;
            _queued.Clear();
            foreach (var buffer in _announced)
            {
                buffer.Free();
            }

            _announced.Clear();
        }

        _descriptor.Released(this);
    }
}

/// <summary>A frame buffer in unmanaged memory; after delivery it describes the image it holds.</summary>
public class Buffer
{
    private readonly uint _size;
    private nint _basePtr;

    internal Buffer(uint size)
    {
        _size = size;
        _basePtr = Marshal.AllocHGlobal((nint)size);
    }

    internal int Width { get; set; }

    internal int Height { get; set; }

    internal string PixelFormat { get; set; } = "";

    public uint Size() => _size;

    public nint BasePtr() => _basePtr;

    public ImageView ToImageView() => new(Width, Height, PixelFormat, _basePtr, _size);

    internal void Free()
    {
        if (_basePtr != 0)
        {
            Marshal.FreeHGlobal(_basePtr);
            _basePtr = 0;
        }
    }
}

/// <summary>One part of a multi-part buffer; the emulated camera sends single-part buffers only.</summary>
public class BufferPart
{
    private readonly ImageView _view;

    internal BufferPart(ImageView view) => _view = view;

    public ImageView ToImageView() => _view;
}

/// <summary>Geometry, pixel format and memory of an image held in a buffer.</summary>
public class ImageView(int width, int height, string pixelFormat, nint data, uint size)
{
    public int Width { get; } = width;

    public int Height { get; } = height;

    public string PixelFormat { get; } = pixelFormat;

    public nint Data { get; } = data;

    public uint Size { get; } = size;
}

public class DeviceReconnectInformation(bool successful, bool acquisitionRunning, bool configurationRestored)
{
    public bool IsSuccessful() => successful;

    public bool IsRemoteDeviceAcquisitionRunning() => acquisitionRunning;

    public bool IsRemoteDeviceConfigurationRestored() => configurationRestored;
}
