using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using NLog;
using static Jallavia.Hardware.Sony.SCRSDK;

namespace Jallavia.Hardware.Sony;

public static class GlobalCameraEvents
{
    public static ConcurrentDictionary<IntPtr, CameraEvents> Events { get; } =
        new ConcurrentDictionary<IntPtr, CameraEvents>();
}

public class CameraEvents : IDisposable
{
    private bool _isDisposed;

    public void AssignCamera(SonyCameraHandle camera)
    {
        _cameraHandle = camera.Get();
        if (!GlobalCameraEvents.Events.TryAdd(_cameraHandle, this))
        {
            throw new ApplicationException($"Failed to register Sony Camera object {_cameraHandle} with CameraEvents");
        }
    }

    public event CameraConnectedEventHandler OnConnected;
    public event CameraDisconnectedEventHandler OnDisconnected;
    public event PropertyChangedEventHandler OnPropertyChanged;
    public event LvPropertyChangedEventHandler OnLvPropertyChanged;
    public event CompleteDownloadEventHandler OnCompleteDownload;
    public event WarningEventHandler OnWarning;
    public event WarningExtendedEventHandler OnWarningExt;
    public event ErrorEventHandler OnError;
    public event PropertyChangedCodesEventHandler OnPropertyChangedCodes;
    public event LiveViewPropertyChangedCodesEventHandler OnLvPropertyChangedCodes;
    public event NotifyContentsTransferEventHandler OnNotifyContentsTransfer;
    public event NotifyFTPTransferResultEventHandler OnNotifyFTPTransferResult;
    public event NotifyRemoteTransferResult1EventHandler OnNotifyRemoteTransferResult1;
    public event NotifyRemoteTransferResult2EventHandler OnNotifyRemoteTransferResult2;
    public event NotifyRemoteTransferContentsListChangedEventHandler OnNotifyRemoteTransferContentsListChanged;
    public event ReceivePlaybackTimeCodeEventHandler OnReceivePlaybackTimeCode;
    public event ReceivePlaybackDataEventHandler OnReceivePlaybackData;
    public event NotifyRemoteFirmwareUpdateResultEventHandler OnNotifyRemoteFirmwareUpdateResult;

    public CameraCallbackFunctions Callbacks { get; } = new CameraCallbackFunctions();

    public delegate void CameraConnectedEventHandler(object sender, CameraConnectedEventArgs e);

    public delegate void CameraDisconnectedEventHandler(object sender, CameraDisconnectedEventArgs e);

    public delegate void CompleteDownloadEventHandler(object sender, CompleteDownloadEventArgs e);

    public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);

    public delegate void LiveViewPropertyChangedCodesEventHandler(object
        sender, LiveViewPropertyChangedCodesEventArgs e);
    
    public delegate void LvPropertyChangedEventHandler(object sender, EventArgs e);

    public delegate void NotifyContentsTransferEventHandler(object sender, NotifyContentsTransferEventArgs e);

    public delegate void NotifyFTPTransferResultEventHandler(object sender, NotifyFTPTransferResultEventArgs e);

    public delegate void NotifyRemoteFirmwareUpdateResultEventHandler(object
        sender, NotifyRemoteFirmwareUpdateResultEventArgs e);

    public delegate void NotifyRemoteTransferContentsListChangedEventHandler(object
        sender, NotifyRemoteTransferContentsListChangedEventArgs e);

    public delegate void NotifyRemoteTransferResult1EventHandler(object sender, NotifyRemoteTransferResult1EventArgs e);

    public delegate void NotifyRemoteTransferResult2EventHandler(object sender, NotifyRemoteTransferResult2EventArgs e);

    public delegate void PropertyChangedCodesEventHandler(object sender, PropertyChangedCodesEventArgs e);

    public delegate void PropertyChangedEventHandler(object sender, EventArgs e);

    public delegate void ReceivePlaybackDataEventHandler(object sender, ReceivePlaybackDataEventArgs e);

    public delegate void ReceivePlaybackTimeCodeEventHandler(object sender, ReceivePlaybackTimeCodeEventArgs e);

    public delegate void WarningEventHandler(object sender, WarningEventArgs e);

    public delegate void WarningExtendedEventHandler(object sender, WarningExtendedEventArgs e);

    public class CameraConnectedEventArgs : EventArgs
    {
        public int Version;
    }

    public class CameraDisconnectedEventArgs : EventArgs
    {
        public CrError Error;
    }

    public class CompleteDownloadEventArgs : EventArgs
    {
        public required string FileName;
        public CrDownloadSettingFileType Type;
    }

    public class WarningEventArgs : EventArgs
    {
        public CrError Warning;
    }

    public class WarningExtendedEventArgs : EventArgs
    {
        public CrError Warning;
        public int Param1;
        public int Param2;
        public int Param3;
    }

    public class ErrorEventArgs : EventArgs
    {
        public CrError Error;
    }

    public class PropertyChangedCodesEventArgs : EventArgs
    {
        public required CrDevicePropertyCode[] Properties;
    }

    public class LiveViewPropertyChangedCodesEventArgs : EventArgs
    {
        public required CrLiveViewPropertyCode[] Properties;
    }

    public class NotifyContentsTransferEventArgs : EventArgs
    {
        public CrError NotificationType;
        public IntPtr ContentHandle;
        public required string FileName;
    }

    public class NotifyFTPTransferResultEventArgs : EventArgs
    {
        public CrError NotificationType;
        public int SuccessCount;
        public int FailureCount;
    }

    public class NotifyRemoteTransferResult1EventArgs : EventArgs
    {
        public CrError NotificationType;
        public IntPtr Per;
        public required string FileName;
    }

    public class NotifyRemoteTransferResult2EventArgs : EventArgs
    {
        public CrError NotificationType;
        public IntPtr Per;
        public required byte[] Data;
    }

    public class NotifyRemoteTransferContentsListChangedEventArgs : EventArgs
    {
        public CrError NotificationType;
        public int SlotNumber;
        public int Size;
    }

    public class ReceivePlaybackTimeCodeEventArgs : EventArgs
    {
        public uint TimeCode;
    }

    public class ReceivePlaybackDataEventArgs : EventArgs
    {
        public byte MediaType;
        public required byte[] Data;
        public long PresentationTimeStamp;
        public long DecodingTimeStamp;
        public int Param1;
        public int Param2;
    }

    public class NotifyRemoteFirmwareUpdateResultEventArgs : EventArgs
    {
        public CrError NotificationType;
        public IntPtr Param;
    }

    private IntPtr _cameraHandle = IntPtr.Zero;
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    public void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                if (!GlobalCameraEvents.Events.TryRemove(
                        new KeyValuePair<IntPtr, CameraEvents>(_cameraHandle, this)))
                {
                    Logger.Error($"Failed to remove CameraEvents for Camera {_cameraHandle} from dictionary");
                }
            }

            // Clear events
            OnConnected = null;
            OnDisconnected = null;
            OnPropertyChanged = null;
            OnLvPropertyChanged = null;
            OnCompleteDownload = null;
            OnWarning = null;
            OnWarningExt = null;
            OnError = null;
            OnPropertyChangedCodes = null;
            OnLvPropertyChangedCodes = null;
            OnNotifyContentsTransfer = null;
            OnNotifyFTPTransferResult = null;
            OnNotifyRemoteTransferResult1 = null;
            OnNotifyRemoteTransferResult2 = null;
            OnNotifyRemoteTransferContentsListChanged = null;
            OnReceivePlaybackTimeCode = null;
            OnReceivePlaybackData = null;
            OnNotifyRemoteFirmwareUpdateResult = null;

            _isDisposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

#if NET7_0_OR_GREATER
    [NativeMarshalling(typeof(CameraCallbackFunctionsMarshaller))]
#endif
    public class CameraCallbackFunctions
    {
        public unsafe delegate void OnCompleteDownloadCallback(IntPtr pCamera, char* filename,
            uint type);

        public delegate void OnConnectedCallback(IntPtr pCamera, int version);

        public delegate void OnDisconnectedCallback(IntPtr pCamera, uint error);

        public delegate void OnErrorCallback(IntPtr pCamera, uint error);

        public delegate void OnLvPropertyChangedCallback(IntPtr pCamera);

        public unsafe delegate void OnLvPropertyChangedCodesCallback(IntPtr pCamera,
            uint num, uint* codes);

        public unsafe delegate void OnNotifyContentsTransferCallback(IntPtr pCamera,
            uint notify, uint contentHandle, char* filename);

        public delegate void OnNotifyFTPTransferResultCallback(IntPtr pCamera,
            uint notify, uint numOfSuccess, uint numOfFail);

        public delegate void OnNotifyRemoteFirmwareUpdateResultCallback(
            IntPtr pCamera, uint notify, IntPtr param);

        public delegate void OnNotifyRemoteTransferContentsListChangedCallback(IntPtr pCamera,
            uint notify, uint slotNumber, uint addSize);

        public unsafe delegate void OnNotifyRemoteTransferResult1Callback(
            IntPtr pCamera, uint notify, uint per, char* filename);

        public unsafe delegate void OnNotifyRemoteTransferResult2Callback(IntPtr pCamera, uint notify, uint per,
            byte* data, ulong size);

        public delegate void OnPropertyChangedCallback(IntPtr pCamera);

        public unsafe delegate void OnPropertyChangedCodesCallback(IntPtr pCamera, uint num,
            uint* codes);

        public unsafe delegate void OnReceivePlaybackDataCallback(IntPtr pCamera,
            byte mediaType, int dataSize, byte* data, long pts, long dts, int param1, int param2);

        public delegate void OnReceivePlaybackTimeCodeCallback(IntPtr pCamera,
            uint timeCode);

        public delegate void OnWarningCallback(IntPtr pCamera, uint warning);

        public delegate void OnWarningExtCallback(IntPtr pCamera,
            uint warning, int param1, int param2, int param3);

        public static void OnConnectedCb(IntPtr pCamera, int version)
        {
            GlobalCameraEvents.Events[pCamera].OnConnected?.Invoke(GlobalCameraEvents.Events[pCamera],
                new CameraConnectedEventArgs()
                {
                    Version = version,
                });
        }

        public static void OnDisconnectedCb(IntPtr pCamera, uint error)
        {
            GlobalCameraEvents.Events[pCamera].OnDisconnected?.Invoke(GlobalCameraEvents.Events[pCamera],
                new CameraDisconnectedEventArgs()
                {
                    Error = (CrError)error,
                });
        }

        public static void OnPropertyChangedCb(IntPtr pCamera)
        {
            GlobalCameraEvents.Events[pCamera].OnPropertyChanged?.Invoke(GlobalCameraEvents.Events[pCamera],
                new EventArgs());
        }

        public static void OnLvPropertyChangedCb(IntPtr pCamera)
        {
            GlobalCameraEvents.Events[pCamera].OnLvPropertyChanged?.Invoke(GlobalCameraEvents.Events[pCamera],
                new EventArgs());
        }

        public static unsafe void OnCompleteDownloadCb(IntPtr pCamera, char* filename, uint type)
        {
            GlobalCameraEvents.Events[pCamera].OnCompleteDownload?.Invoke(GlobalCameraEvents.Events[pCamera],
                new CompleteDownloadEventArgs
                {
                    FileName = new string(filename),
                    Type = (CrDownloadSettingFileType)type,
                });
        }

        public static void OnWarningCb(IntPtr pCamera, uint warning)
        {
            GlobalCameraEvents.Events[pCamera].OnWarning?.Invoke(GlobalCameraEvents.Events[pCamera],
                new WarningEventArgs()
                {
                    Warning = (CrError)warning,
                });
        }

        public static void OnWarningExtCb(IntPtr pCamera, uint warning, int param1, int param2, int param3)
        {
            GlobalCameraEvents.Events[pCamera].OnWarningExt?.Invoke(GlobalCameraEvents.Events[pCamera],
                new WarningExtendedEventArgs()
                {
                    Warning = (CrError)warning,
                    Param1 = param1,
                    Param2 = param2,
                    Param3 = param3,
                });
        }

        public static void OnErrorCb(IntPtr pCamera, uint error)
        {
            GlobalCameraEvents.Events[pCamera].OnError?.Invoke(GlobalCameraEvents.Events[pCamera],
                new ErrorEventArgs()
                {
                    Error = (CrError)error,
                });
        }

        public static unsafe void OnPropertyChangedCodesCb(IntPtr pCamera, uint num, uint* codes)
        {
            var array = new CrDevicePropertyCode[num];
            for (var i = 0; i < num; i++)
            {
                array[i] = (CrDevicePropertyCode)codes[i];
            }

            GlobalCameraEvents.Events[pCamera].OnPropertyChangedCodes?.Invoke(GlobalCameraEvents.Events[pCamera],
                new PropertyChangedCodesEventArgs()
                {
                    Properties = array,
                });
        }

        public static unsafe void OnLvPropertyChangedCodesCb(IntPtr pCamera, uint num,
            uint* codes)
        {
            var array = new CrLiveViewPropertyCode[num];
            for (var i = 0; i < num; i++)
            {
                array[i] = (CrLiveViewPropertyCode)codes[i];
            }

            GlobalCameraEvents.Events[pCamera].OnLvPropertyChangedCodes?.Invoke(GlobalCameraEvents.Events[pCamera],
                new LiveViewPropertyChangedCodesEventArgs()
                {
                    Properties = array,
                });
        }

        public static unsafe void OnNotifyContentsTransferCb(IntPtr pCamera, uint notify, uint contentHandle, char* filename)
        {
            GlobalCameraEvents.Events[pCamera].OnNotifyContentsTransfer?.Invoke(GlobalCameraEvents.Events[pCamera],
                new NotifyContentsTransferEventArgs()
                {
                    NotificationType = (CrError)notify,
                    ContentHandle = (nint)contentHandle,
                    FileName = new string(filename),
                });
        }

        public static void OnNotifyFTPTransferResultCb(IntPtr pCamera, uint notify, uint numOfSuccess,
            uint numOfFail)
        {
            GlobalCameraEvents.Events[pCamera].OnNotifyFTPTransferResult?.Invoke(GlobalCameraEvents.Events[pCamera],
                new NotifyFTPTransferResultEventArgs()
                {
                    NotificationType = (CrError)notify,
                    SuccessCount = (int)numOfSuccess,
                    FailureCount = (int)numOfFail,
                });
        }

        public static unsafe void OnNotifyRemoteTransferResult1Cb(IntPtr pCamera, uint notify, uint per,
            char* filename)
        {
            GlobalCameraEvents.Events[pCamera].OnNotifyRemoteTransferResult1?.Invoke(GlobalCameraEvents.Events[pCamera],
                new NotifyRemoteTransferResult1EventArgs()
                {
                    NotificationType = (CrError)notify,
                    Per = (nint)per,
                    FileName = new string(filename),
                });
        }

        public static unsafe void OnNotifyRemoteTransferResult2Cb(IntPtr pCamera,
            uint notify, uint per, byte* data, ulong size)
        {
            var array = new byte[size];
            Marshal.Copy((nint)data, array, 0, (int)size);
            GlobalCameraEvents.Events[pCamera].OnNotifyRemoteTransferResult2?.Invoke(GlobalCameraEvents.Events[pCamera],
                new NotifyRemoteTransferResult2EventArgs()
                {
                    NotificationType = (CrError)notify,
                    Per = (nint)per,
                    Data = array,
                });
        }

        public static void OnNotifyRemoteTransferContentsListChangedCb(IntPtr pCamera, uint notify, uint slotNumber,
            uint addSize)
        {
            GlobalCameraEvents.Events[pCamera].OnNotifyRemoteTransferContentsListChanged?.Invoke(
                GlobalCameraEvents.Events[pCamera],
                new NotifyRemoteTransferContentsListChangedEventArgs()
                {
                    NotificationType = (CrError)notify,
                    SlotNumber = (int)slotNumber,
                    Size = (int)addSize,
                });
        }

        public static void OnReceivePlaybackTimeCodeCb(IntPtr pCamera,
            uint timeCode)
        {
            GlobalCameraEvents.Events[pCamera].OnReceivePlaybackTimeCode?.Invoke(GlobalCameraEvents.Events[pCamera],
                new ReceivePlaybackTimeCodeEventArgs()
                {
                    TimeCode = timeCode,
                });
        }

        public static unsafe void OnReceivePlaybackDataCb(IntPtr pCamera, byte mediaType,
            int dataSize, byte* data, long pts, long dts, int param1, int param2)
        {
            var array = new byte[dataSize];
            Marshal.Copy((nint)data, array, 0, dataSize);
            GlobalCameraEvents.Events[pCamera].OnReceivePlaybackData?.Invoke(GlobalCameraEvents.Events[pCamera],
                new ReceivePlaybackDataEventArgs()
                {
                    MediaType = mediaType,
                    Data = array,
                    PresentationTimeStamp = pts,
                    DecodingTimeStamp = dts,
                    Param1 = param1,
                    Param2 = param2,
                });
        }

        public static void OnNotifyRemoteFirmwareUpdateResultCb(IntPtr pCamera,
            uint notify, IntPtr param)
        {
            GlobalCameraEvents.Events[pCamera].OnNotifyRemoteFirmwareUpdateResult?.Invoke(
                GlobalCameraEvents.Events[pCamera],
                new NotifyRemoteFirmwareUpdateResultEventArgs()
                {
                    NotificationType = (CrError)notify,
                    Param = param,
                });
        }
    }
}
