// Stand-in for the Allied Vision Vimba .NET API (AVT.VmbAPINET): the API entry, the camera list and
// the enums that the project's drivers use. It lists one emulated camera (EmulatedCamera.cs).
using System.Collections;

namespace AVT.VmbAPINET;

public struct VmbVersionInfo_t
{
    public uint major;
    public uint minor;
    public uint patch;
}

public enum VmbAccessModeType
{
    VmbAccessModeFull
}

public enum VmbFrameStatusType
{
    VmbFrameStatusComplete,

    /// <summary>The frame's buffer is smaller than the camera's payload.</summary>
    VmbFrameStatusTooSmall
}

public class Vimba
{
    private bool _started;
    private readonly List<Camera> _opened = new();

    public VmbVersionInfo_t Version => new() { major = 1, minor = 0, patch = 0 };

    public void Startup() => _started = true;

    /// <summary>Closes the cameras opened through this instance and ends the API session.</summary>
    public void Shutdown()
    {
        foreach (var camera in _opened) camera.Close();
        _opened.Clear();
        _started = false;
    }

    public CameraCollection Cameras
    {
        get
        {
            ThrowIfNotStarted();
            return new CameraCollection(EmulatedCamera.Ids.Select(id => new Camera(id)).ToList());
        }
    }

    public Camera OpenCameraByID(string id, VmbAccessModeType accessMode)
    {
        ThrowIfNotStarted();
        if (!EmulatedCamera.Ids.Contains(id))
            throw new InvalidOperationException($"The camera '{id}' cannot be found.");
        var camera = new Camera(id);
        camera.Open();
        _opened.Add(camera);
        return camera;
    }

    private void ThrowIfNotStarted()
    {
        if (!_started) throw new InvalidOperationException("Startup() was not called.");
    }
}

public class CameraCollection : IEnumerable
{
    private readonly List<Camera> _cameras;

    internal CameraCollection(List<Camera> cameras) => _cameras = cameras;

    public int Count => _cameras.Count;

    public IEnumerator GetEnumerator() => _cameras.GetEnumerator();
}

public class Frame
{
    public Frame(byte[] buffer) => Buffer = buffer;

    internal byte[] Buffer { get; }

    public VmbFrameStatusType ReceiveStatus { get; internal set; }
}
