/*
 * Opens the Sony library, creates a native camera object whose callbacks are routed through a
 * CameraEvents instance, and connects to one camera by ID, blocking until it connects, fails or
 * times out. The event handlers run from SDK callbacks and set IsConnected and the failure fields,
 * which Connect and Disconnect poll through Waiting.WaitRoughlyUntil. The handle must exist and be
 * registered with the events object before connecting, so connection callbacks can reach this
 * instance. Dispose disconnects and releases the camera, then disposes the handle, the events and
 * the library handle.
 */
using NLog;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Sony.SCRSDK;
using Waiting = Jallavia.Hardware.Device.Util.Waiting;

namespace Jallavia.Hardware.Sony;

public class CameraConnection : IDisposable
{
    private bool _isDisposed;
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Set only by the error handler and read by Connect after its wait ends; _errorCode and
    /// _mayRetryFailedConnection are written alongside it.
    /// </summary>
    private bool _connectionFailed = false;
    private CrError _errorCode;

    /// <summary>
    /// Stays false for the non-retryable error group, so those failures produce MayRetry = false.
    /// </summary>
    private bool _mayRetryFailedConnection;

    public SonyCameraHandle Handle { get; }
    public bool IsConnected { get; private set; }

    private SonyLibHandle _sonyLibraryHandle;
    private CameraEvents _events;

    public CameraConnection(string cameraId,
        CameraEvents.PropertyChangedEventHandler onPropertyChanged,
        CameraEvents.PropertyChangedCodesEventHandler onPropertyChangedCodes,
        CameraEvents.CompleteDownloadEventHandler onCompleteDownload,
        CameraEvents.WarningEventHandler onWarning,
        CameraEvents.ErrorEventHandler onError)
    {
        // If any step fails, resources already created are disposed and the exception is rethrown,
        // because the caller never gets an instance to dispose; Handle is still null when
        // CreateCamera itself threw.
        try
        {
            _sonyLibraryHandle = SonyLibHandle.OpenLibHandle();
            _events = new CameraEvents();
            _events.OnConnected += _cameraEvents_OnConnected;
            _events.OnDisconnected += _cameraEvents_OnDisconnected;
            _events.OnPropertyChanged += onPropertyChanged;
            _events.OnPropertyChangedCodes += onPropertyChangedCodes;
            _events.OnCompleteDownload += onCompleteDownload;
            _events.OnWarning += onWarning;
            // Subscribed before the caller's handler, so the failure flags are already set when
            // onError runs.
            _events.OnError += _cameraEvents_OnError;
            _events.OnError += onError;

            Handle = _sonyLibraryHandle.Lib.CreateCamera(_events.Callbacks);
            // Registers this events object under the native camera pointer; the static SDK
            // callbacks look it up by that pointer, so this must happen before ConnectCamera.
            _events.AssignCamera(Handle);
            Connect(cameraId);
        }
        catch
        {
            Handle?.Dispose();
            _events?.Dispose();
            _sonyLibraryHandle?.Dispose();
            throw;
        }
    }

    private void Connect(string cameraId)
    {
        try
        {
            _sonyLibraryHandle.Lib.ConnectCamera(Handle, cameraId);
            // Returns once the connected callback or a connection error has arrived; if the
            // 10-second wait ends in a TimeoutException, the catch below handles it.
            Waiting.WaitRoughlyUntil(conn => conn.IsConnected || conn._connectionFailed, this,
                TimeSpan.FromSeconds(10), "Connect Camera " + cameraId);
            if (_connectionFailed)
            {
                throw new ConnectionFailedException($"Failed to connect to camera. Error {(int)_errorCode} {_errorCode}.", _mayRetryFailedConnection);
            }
        }
        catch (TimeoutException)
        {
            // A timed-out attempt is torn down before throwing, and is always reported with
            // MayRetry false; a failed teardown only adds a warning.
            if (!Disconnect())
            {
                Logger.Warn("Failed to disconnect - manually reboot the physical camera");
            }
            throw new ConnectionFailedException($"Connection attempt to camera {cameraId} timed out  - manually reboot the physical camera.", false);
        }
    }

    private bool Disconnect()
    {
        _sonyLibraryHandle.Lib.DisconnectCamera(Handle);
        Waiting.WaitRoughlyUntil(conn => (!conn.IsConnected), this, TimeSpan.FromSeconds(10), "Camera Disconnect");
        // ReleaseCamera runs on a worker task so the caller waits at most 10 seconds for it; the
        // result is false when it has not finished by then.
        var finished = Task.Run(() =>
        {
            _sonyLibraryHandle.Lib.ReleaseCamera(Handle);
        }).Wait(TimeSpan.FromSeconds(10));
        return finished;
    }

    private void _cameraEvents_OnConnected(object sender, CameraEvents.CameraConnectedEventArgs e)
    {
        IsConnected = true;
    }

    private void _cameraEvents_OnDisconnected(object sender,
        CameraEvents.CameraDisconnectedEventArgs e)
    {
        IsConnected = false;
        // CrError_None in the event args marks an orderly disconnect; any other code is logged as
        // a warning.
        if (e.Error != CrError.CrError_None)
        {
            Logger.Warn($"Disorderly disconnection of SonyCamera: {(int)e.Error} {e.Error}.");
        }
        else
        {
            Logger.Info("Orderly disconnection of SonyCamera complete.");
        }
    }

    private void _cameraEvents_OnError(object sender, CameraEvents.ErrorEventArgs e)
    {
        // Connection errors in the first group mark the failure as retryable and those in the
        // second as final; any other error code leaves the failure state unchanged.
        switch (e.Error)
        {
            case CrError.CrError_Connect_Connect:
            case CrError.CrError_Connect_Release:
            case CrError.CrError_Connect_Disconnected:
            case CrError.CrError_Connect_FailBusy:
            case CrError.CrError_Connect_Cancel:
            case CrError.CrError_Connect_SessionAlreadyOpened:
                Logger.Warn($"Failed to connect to Sony camera. Error: {(int)e.Error} {e.Error}.");
                _connectionFailed = true;
                _errorCode = e.Error;
                _mayRetryFailedConnection = true;
                break;
            case CrError.CrError_Connect:
            case CrError.CrError_Connect_ConnectIP:
            case CrError.CrError_Connect_GetProperty:
            case CrError.CrError_Connect_SendCommand:
            case CrError.CrError_Connect_HandlePlugin:
            case CrError.CrError_Connect_TimeOut:
            case CrError.CrError_Connect_FailRejected:
            case CrError.CrError_Connect_FailUnspecified:
            case CrError.CrError_Connect_ContentsTransfer_NotSupported:
            case CrError.CrError_Connect_SSH_NotSupported:
            case CrError.CrError_Connect_SSH_InvalidParameter:
            case CrError.CrError_Connect_SSH_ServerConnectFailed:
            case CrError.CrError_Connect_SSH_ServerAuthenticationFailed:
            case CrError.CrError_Connect_SSH_UserAuthenticationFailed:
            case CrError.CrError_Connect_SSH_PortfowardFailed:
            case CrError.CrError_Connect_SSH_GetFingerprintFailed:
            case CrError.CrError_Connect_RemoteTransfer_NotSupported:
                Logger.Error($"Failed to connect to Sony camera. Error: {(int)e.Error} {e.Error}.");
                _connectionFailed = true;
                _errorCode = e.Error;
                break;
        }
    }

    public class ConnectionFailedException : Exception
    {
        public ConnectionFailedException(string message, bool mayRetry) : base(message)
        {
            MayRetry = mayRetry;
        }

        public bool MayRetry { get; }
    }

    /// <summary>
    /// Disconnect errors are only logged, so the handle, the events and the library handle are
    /// still disposed, in that order.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                try
                {
                    Disconnect();
                }
                catch (Exception ex)
                {
                    Logger.Error("Error Dispose-Disconnecting Camera: " + ex.Message);
                }

                Handle?.Dispose();
                _events?.Dispose();
                _sonyLibraryHandle.Dispose();
            }

            _isDisposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
