// Stand-in for the Basler pylon .NET SDK (Basler.Pylon): the stream grabber, which hands out the
// emulated sensor's frames at the camera's resulting frame rate.
using System.Diagnostics;

namespace Basler.Pylon;

public enum TimeoutHandling
{
    ThrowException
}

public interface IStreamGrabber
{
    void Start();
    void Stop();
    IGrabResult RetrieveResult(int timeoutMs, TimeoutHandling timeoutHandling);
}

public interface IGrabResult : IDisposable
{
    bool GrabSucceeded { get; }
    object PixelData { get; }

    /// <summary>Number of the frame since grabbing started, from 1.</summary>
    long ImageNumber { get; }
}

internal sealed class StreamGrabber(Camera camera) : IStreamGrabber
{
    private readonly Stopwatch _clock = new();
    private volatile bool _grabbing;
    private long _delivered;
    private long _framesToGrab;
    private double _elapsedAtLastFrame;

    /// <summary>Starts grabbing: continuously after Configuration.AcquireContinuous, else one frame.</summary>
    public void Start()
    {
        camera.ThrowIfClosed();
        if (_grabbing) throw new InvalidOperationException("The stream grabber is already grabbing.");
        _delivered = 0;
        _elapsedAtLastFrame = 0;
        _framesToGrab = camera.AcquisitionMode == "Continuous" ? long.MaxValue : 1;
        _clock.Restart();
        _grabbing = true;
    }

    public void Stop() => _grabbing = false;

    /// <summary>Waits for the next frame, one frame period after the last one.</summary>
    public IGrabResult RetrieveResult(int timeoutMs, TimeoutHandling timeoutHandling)
    {
        if (!_grabbing) throw new InvalidOperationException("The stream grabber is not grabbing.");
        var parameters = (ParameterCollection)camera.Parameters;
        double due = _delivered < _framesToGrab
            ? _elapsedAtLastFrame + 1.0 / parameters.ResultingFrameRate
            : double.PositiveInfinity;
        double wait = due - _clock.Elapsed.TotalSeconds;
        if (wait * 1000 > timeoutMs)
        {
            Thread.Sleep(timeoutMs);
            throw new TimeoutException($"No frame within {timeoutMs} ms.");
        }
        if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        _elapsedAtLastFrame = Math.Max(due, _clock.Elapsed.TotalSeconds);
        _delivered++;
        return new GrabResult(parameters.MakeImage(_delivered), _delivered);
    }

    private sealed class GrabResult(byte[] pixelData, long imageNumber) : IGrabResult
    {
        public bool GrabSucceeded => true;
        public object PixelData { get; } = pixelData;
        public long ImageNumber { get; } = imageNumber;
        public void Dispose() { }
    }
}
