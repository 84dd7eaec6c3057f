// Stand-in for the Basler pylon .NET SDK (Basler.Pylon): a camera handle on the emulated device of
// EmulatedDevice. Only the members that the project's drivers call are here.
namespace Basler.Pylon;

public class Camera : IDisposable
{
    private readonly ParameterCollection _parameters;
    private readonly StreamGrabber _streamGrabber;

    /// <summary>Creates a handle on the camera with the given serial number; it is opened by Open.</summary>
    public Camera(string serialNumber)
    {
        Device = EmulatedDevice.Find(serialNumber)
                 ?? throw new InvalidOperationException($"No camera with serial number '{serialNumber}' found.");
        _parameters = new ParameterCollection(this);
        _streamGrabber = new StreamGrabber(this);
    }

    internal EmulatedDevice Device { get; }

    internal bool IsOpen { get; private set; }

    /// <summary>"Continuous" after Configuration.AcquireContinuous; the power-on mode grabs one frame per Start.</summary>
    internal string AcquisitionMode { get; set; } = "SingleFrame";

    public ICameraInfo CameraInfo => Device.Info;

    public IParameterCollection Parameters => _parameters;

    public IStreamGrabber StreamGrabber => _streamGrabber;

    public event EventHandler<EventArgs> CameraOpened;

    /// <summary>Opens the device with its power-on settings and raises CameraOpened.</summary>
    public void Open()
    {
        if (IsOpen) return;
        _parameters.Reset();
        AcquisitionMode = "SingleFrame";
        IsOpen = true;
        CameraOpened?.Invoke(this, EventArgs.Empty);
    }

    public void Close()
    {
        _streamGrabber.Stop();
        IsOpen = false;
    }

    public void Dispose() => Close();

    internal void ThrowIfClosed()
    {
        if (!IsOpen) throw new InvalidOperationException("The camera is not open.");
    }
}

/// <summary>Configuration event handlers that are attached to Camera.CameraOpened.</summary>
public static class Configuration
{
    /// <summary>Sets the opened camera to grab frames continuously.</summary>
    public static void AcquireContinuous(object sender, EventArgs e)
    {
        var camera = (Camera)sender;
        camera.ThrowIfClosed();
        camera.AcquisitionMode = "Continuous";
    }
}
