// Stand-in for the Sapera LT .NET classes (DALSA.SaperaLT.SapClassBasic): frame buffers in unmanaged
// memory, and the transfer that fills them from the emulated camera at its frame or line rate.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DALSA.SaperaLT.SapClassBasic;

public class SapBuffer : IDisposable
{
    private readonly SapAcqDevice _device;
    private IntPtr[] _addresses = [];

    protected SapBuffer(int count, SapAcqDevice device)
    {
        Count = count;
        _device = device;
    }

    public int Count { get; }

    public int Width { get; private set; }

    public int Height { get; private set; }

    public int BytesPerPixel { get; private set; }

    /// <summary>Bytes from one row to the next.</summary>
    public int Pitch { get; private set; }

    /// <summary>The slot the next transfer fills.</summary>
    public int Index { get; internal set; }

    /// <summary>Allocates Count buffers with the geometry and pixel depth of the device's features.</summary>
    public bool Create()
    {
        if (!_device.GetFeatureValue("Width", out int width) || !_device.GetFeatureValue("Height", out int height))
        {
            return false;
        }

        Width = width;
        Height = height;
        BytesPerPixel = _device.Server.BytesPerPixel;
        Pitch = Width * BytesPerPixel;
        _addresses = Enumerable.Range(0, Count).Select(_ => Marshal.AllocHGlobal(Pitch * Height)).ToArray();
        Index = 0;
        return true;
    }

    public bool Destroy()
    {
        foreach (var address in _addresses)
        {
            Marshal.FreeHGlobal(address);
        }

        _addresses = [];
        return true;
    }

    public void Dispose() => Destroy();

    public bool GetAddress(int index, out IntPtr address)
    {
        address = index >= 0 && index < _addresses.Length ? _addresses[index] : IntPtr.Zero;
        return address != IntPtr.Zero;
    }

    internal SapAcqDevice Device => _device;
}

/// <summary>Buffers that a transfer may overwrite when the consumer falls behind.</summary>
public class SapBufferWithTrash(int count, SapAcqDevice device) : SapBuffer(count, device);

public class SapXferPair
{
    public enum XferEventType
    {
        None,
        EndOfFrame
    }

    public XferEventType EventType { get; set; }
}

public class SapXferNotifyEventArgs : EventArgs
{
    public int FrameNumber { get; init; }
}

public class SapTransfer : IDisposable
{
    private readonly SapBuffer _buffers;
    private Thread _grabThread;
    private volatile bool _grabbing;

    protected SapTransfer(SapBuffer buffers)
    {
        _buffers = buffers;
    }

    public event EventHandler<SapXferNotifyEventArgs> XferNotify;

    public SapXferPair[] Pairs { get; } = [new SapXferPair()];

    public bool Create() => _buffers.Device.Server != null;

    public bool Destroy()
    {
        Freeze();
        Wait(1000);
        return true;
    }

    public void Dispose() => Destroy();

    /// <summary>Starts continuous acquisition: one buffer per frame interval, cycling through the slots.</summary>
    public bool Grab()
    {
        if (_grabbing)
        {
            return false;
        }

        _grabbing = true;
        _grabThread = new Thread(GrabLoop) { IsBackground = true, Name = "Sapera stand-in grab" };
        _grabThread.Start();
        return true;
    }

    /// <summary>Stops acquisition after the frame in progress.</summary>
    public bool Freeze()
    {
        _grabbing = false;
        return true;
    }

    public bool Wait(int timeoutMs) => _grabThread?.Join(timeoutMs) ?? true;

    private void GrabLoop()
    {
        var server = _buffers.Device.Server;
        var clock = Stopwatch.StartNew();
        int frame = 0;
        while (_grabbing)
        {
            double interval;
            lock (server.Lock)
            {
                interval = server.FrameInterval;
            }

            var due = TimeSpan.FromSeconds((frame + 1) * interval) - clock.Elapsed;
            if (due > TimeSpan.Zero)
            {
                Thread.Sleep(due);
            }

            int slot = _buffers.Index;
            if (!_buffers.GetAddress(slot, out var address))
            {
                break;
            }

            server.Render(address, _buffers.Width, _buffers.Height, _buffers.Pitch, frame);
            _buffers.Index = (slot + 1) % _buffers.Count;
            if (Pairs[0].EventType == SapXferPair.XferEventType.EndOfFrame)
            {
                XferNotify?.Invoke(this, new SapXferNotifyEventArgs { FrameNumber = frame });
            }

            frame++;
        }
    }
}

/// <summary>
/// The device argument is ignored in this stub: frames come from the device the buffers were
/// created with, whereas in Sapera LT the transfer takes its frames from the device passed here.
/// </summary>
public class SapAcqDeviceToBuf(SapAcqDevice device, SapBuffer buffers) : SapTransfer(buffers);
