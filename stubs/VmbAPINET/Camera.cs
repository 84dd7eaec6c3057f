// Stand-in for the Allied Vision Vimba .NET API (AVT.VmbAPINET): a camera handle with its feature
// list, frame queue and the acquisition thread that fills queued frames from the emulated sensor.
namespace AVT.VmbAPINET;

public delegate void FrameReceivedHandler(Frame frame);

public class Camera
{
    private readonly object _lock = new();
    private readonly List<Frame> _announced = new();
    private readonly Queue<Frame> _queued = new();
    private bool _capturing;
    private Thread _acquisition;
    private volatile bool _acquiring;
    private EmulatedCamera _sensor;

    internal Camera(string id) => Id = id;

    public string Id { get; }

    /// <summary>The emulated camera sits behind no network interface of this machine.</summary>
    public string InterfaceID => "EmulatedInterface";

    public FeatureCollection Features => _sensor?.Features ?? throw new InvalidOperationException("The camera is not open.");

    public event FrameReceivedHandler OnFrameReceived;

    internal void Open() => _sensor = new EmulatedCamera(this);

    public void Close()
    {
        StopAcquisition();
        EndCapture();
        RevokeAllFrames();
        _sensor = null;
    }

    public void AnnounceFrame(Frame frame)
    {
        lock (_lock) _announced.Add(frame);
    }

    public void StartCapture()
    {
        lock (_lock) _capturing = true;
    }

    public void QueueFrame(Frame frame)
    {
        lock (_lock)
        {
            if (!_capturing) throw new InvalidOperationException("Capture is not started.");
            if (!_announced.Contains(frame)) throw new InvalidOperationException("The frame is not announced.");
            _queued.Enqueue(frame);
        }
    }

    public void EndCapture()
    {
        lock (_lock) _capturing = false;
    }

    public void FlushQueue()
    {
        lock (_lock) _queued.Clear();
    }

    public void RevokeAllFrames()
    {
        lock (_lock)
        {
            _queued.Clear();
            _announced.Clear();
        }
    }

    /// <summary>Runs on "AcquisitionStart": a frame per trigger into the next queued frame.</summary>
    internal void StartAcquisition()
    {
        if (_acquiring) return;
        _acquiring = true;
        _acquisition = new Thread(Acquire) { IsBackground = true, Name = "Emulated Vimba acquisition" };
        _acquisition.Start();
    }

    internal void StopAcquisition()
    {
        _acquiring = false;
        if (_acquisition != null && _acquisition != Thread.CurrentThread) _acquisition.Join();
        _acquisition = null;
    }

    /// <summary>
    /// Waits for each frame start trigger: one frame period in free run, and with TriggerMode On the
    /// FixedRate or Freerun source at the same period, the frames TriggerDelay later. A line or software
    /// source never fires here. A trigger with no queued frame is dropped; the delivered frames are numbered from 1.
    /// </summary>
    private void Acquire()
    {
        var sensor = _sensor;
        long delivered = 0;
        var next = DateTime.UtcNow + sensor.TriggerDelay;
        while (_acquiring)
        {
            next += sensor.TriggerInterval ?? TimeSpan.FromMilliseconds(10);
            var wait = next - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            else next = DateTime.UtcNow;
            if (!_acquiring || sensor.TriggerInterval == null) continue;

            Frame frame;
            lock (_lock)
            {
                if (!_capturing || !_queued.TryDequeue(out frame)) continue;
            }
            var image = sensor.MakeImage(delivered + 1);
            if (image.Length > frame.Buffer.Length)
            {
                frame.ReceiveStatus = VmbFrameStatusType.VmbFrameStatusTooSmall;
            }
            else
            {
                image.CopyTo(frame.Buffer, 0);
                frame.ReceiveStatus = VmbFrameStatusType.VmbFrameStatusComplete;
                delivered++;
            }
            OnFrameReceived?.Invoke(frame);
        }
    }
}
