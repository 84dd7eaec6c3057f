/*
 * Wraps the native camera SDK behind a reference-counted, process-wide library instance. Callers
 * get a SonyLibHandle from OpenLibHandle, use its Lib to enumerate, connect and drive cameras, and
 * dispose it when done. All handles share one private SonyLib, whose constructor initialises the
 * SDK and whose Dispose releases it once the last handle is closed. Each native call returns a
 * SonySdkResult, filled in by a custom marshaller that copies a fixed 256-char message buffer, and
 * ThrowIfError turns a nonzero code into an exception naming the failing call.
 */
using System.Management.Automation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using NLog;

namespace Jallavia.Hardware.Sony;

public class SonyLibHandle : IDisposable
{
    /// <summary>
    /// Points at the shared SonyLib instance, so every open handle sees the same object.
    /// </summary>
    public readonly ISonyLib Lib;
    private bool _isDisposed;

    /// <summary>
    /// Guards _sonyLib and _referenceCount together, so creating or releasing the SDK and changing
    /// the count happen as one step.
    /// </summary>
    private static readonly Lock Lock = new();
    private static SonyLib? _sonyLib = null;
    /// <summary>
    /// Counts handles that have been opened and not yet disposed; the SDK is live exactly while
    /// this is above zero.
    /// </summary>
    private static int _referenceCount;

    private SonyLibHandle(ISonyLib lib)
    {
        Lib = lib;
    }

    /// <summary>
    /// Returns true once every handle opened so far has been disposed, meaning the SDK has been
    /// released or was never initialised.
    /// </summary>
    public static bool IsCleanedUp()
    {
        lock (Lock)
        {
            return _referenceCount == 0;
        }
    }

    /// <summary>
    /// The first call finds _sonyLib null, builds SonyLib (which initialises the SDK) and takes the
    /// count from 0 to 1; later calls reuse that instance and only increment. After the count
    /// returns to zero, the next call initialises the SDK afresh.
    /// </summary>
    public static SonyLibHandle OpenLibHandle()
    {
        lock (Lock)
        {
            _sonyLib ??= new SonyLib();
            _referenceCount++;
            return new SonyLibHandle(_sonyLib);
        }
    }

    /// <summary>
    /// Called once per handle from Dispose. When the count drops from 1 to 0, the SDK is released
    /// and the field is cleared so a later OpenLibHandle starts over.
    /// </summary>
    private static void CloseLibHandle()
    {
        lock (Lock)
        {
            _referenceCount--;
            if (_referenceCount == 0)
            {
                _sonyLib!.Dispose();
                _sonyLib = null;
            }
        }
    }

    private class SonyLib : ISonyLib, IDisposable
    {
        /// <summary>
        /// Only used to warn when the installed SDK version differs from the one expected below.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public SonyLib()
        {
            // A version mismatch is logged as a warning and does not stop initialisation.
            var sdkVersion = ISonyLib.GetSdkVersion();
            if (sdkVersion != "1.13.0")
            {
                Logger.Warn($"BreezeRuntime is not tested with the installed version of Sony Camera Remote SDK: ({sdkVersion}).");
            }
            IdiomaticSonySdk.Init();
        }

        /// <summary>
        /// Lists cameras through an SDK enumeration context. If reading any entry throws, the
        /// finally block still ends the enumeration and the partial list is discarded.
        /// </summary>
        public List<SonyCameraDeviceInfo> ListDetectedCameras()
        {
            var cameraList = new List<SonyCameraDeviceInfo>();
            CameraDeviceIterationContext deviceContext = IdiomaticSonySdk.EnumerateAvailableDevices();
            try
            {
                for (int i = 0; i < deviceContext.nDevices; i++)
                {
                    cameraList.Add(IdiomaticSonySdk.EnumerateAvailableDevicesGet(deviceContext.pContext, i));
                }
                return cameraList;
            }
            finally
            {
                IdiomaticSonySdk.EnumerateAvailableDevicesEnd(deviceContext.pContext);
            }
        }

        /// <summary>
        /// Thin layer over RawSonySdk that turns each returned SonySdkResult into an exception
        /// through ThrowIfError. Release, EnumerateAvailableDevicesEnd, CreateCamera and
        /// DeleteCamera pass the raw result through without that check.
        /// </summary>
        private static class IdiomaticSonySdk
        {
            public static void Init()
            {
                // Passing nameof(Init) puts this wrapper's name in the error message; calls
                // without an argument get the calling wrapper's name from CallerMemberName.
                RawSonySdk.Init().ThrowIfError(nameof(Init));
            }

            public static void Release()
            {
                RawSonySdk.Release();
            }

            internal static CameraDeviceIterationContext EnumerateAvailableDevices()
            {
                var pEnumerationContext = IntPtr.Zero;
                int nDevices = 0;
                // The SDK fills in the context pointer and the device count; the context must
                // later be passed to EnumerateAvailableDevicesEnd.
                RawSonySdk
                    .EnumerateAvailableDevicesBegin(ref pEnumerationContext, ref nDevices)
                    .ThrowIfError();
                return new CameraDeviceIterationContext(pEnumerationContext, nDevices);
            }

            internal static SonyCameraDeviceInfo EnumerateAvailableDevicesGet(IntPtr context, int index)
            {
                // Each string comes back through a 256-character out buffer.
                var id = new CStringOutParameter(256);
                var model = new CStringOutParameter(256);
                var connectionType = new CStringOutParameter(256);
                RawSonySdk.EnumerateAvailableDevicesGet(context, index, ref id, ref model, ref connectionType)
                    .ThrowIfError(nameof(EnumerateAvailableDevicesGet));
                return new SonyCameraDeviceInfo(id.ToString(), model.ToString(), connectionType.ToString());
            }

            internal static void EnumerateAvailableDevicesEnd(IntPtr context)
            {
                RawSonySdk
                    .EnumerateAvailableDevicesEnd(context);
            }

            internal static IntPtr CreateCamera(CameraEvents.CameraCallbackFunctions cameraCallbackFunctions)
            {
                return RawSonySdk
                    .CreateCamera(cameraCallbackFunctions);
            }

            internal static void ConnectCamera(IntPtr pEnumerationContext, int index, IntPtr pCamera)
            {
                RawSonySdk
                    .ConnectCamera(pEnumerationContext, index, pCamera)
                    .ThrowIfError();
            }

            internal static void DisconnectCamera(IntPtr pCamera)
            {
                RawSonySdk
                    .DisconnectCamera(pCamera)
                    .ThrowIfError();
            }

            internal static void ReleaseCamera(IntPtr pCamera)
            {
                RawSonySdk
                    .ReleaseCamera(pCamera)
                    .ThrowIfError();
            }

            internal static void DeleteCamera(IntPtr pCamera)
            {
                RawSonySdk
                    .DeleteCamera(pCamera);
            }

            internal static void SetSaveInfo(IntPtr pCamera, string saveToFolder, string fileNamePrefix, int startNumber)
            {
                RawSonySdk
                    .SetSaveInfo(pCamera, saveToFolder, fileNamePrefix, startNumber)
                    .ThrowIfError();
            }

            internal static DeviceProperty[] GetDeviceProperties(IntPtr pCamera, SCRSDK.CrDevicePropertyCode[] crDevicePropertyCodesToQuery)
            {
                // Pre-sizes the output to one slot per requested code. The SDK reports how many it
                // filled, and only those are returned; for example, querying 5 codes with 3
                // written returns 3 entries.
                var initialResult = Enumerable.Repeat(new DeviceProperty(), crDevicePropertyCodesToQuery.Length).ToArray();
                var numberOfPropertiesWritten = 0;
                RawSonySdk
                    .GetDeviceProperties(pCamera, crDevicePropertyCodesToQuery, crDevicePropertyCodesToQuery.Length, initialResult, initialResult.Length, ref numberOfPropertiesWritten)
                    .ThrowIfError();
                return initialResult.Take(numberOfPropertiesWritten).ToArray();
            }

            internal static void SetDeviceProperty(IntPtr pCamera, SCRSDK.CrDevicePropertyCode crDevicePropertyCode, SCRSDK.CrDataType type, ulong value)
            {
                RawSonySdk
                    .SetDeviceProperty(pCamera, (uint)crDevicePropertyCode, (uint)type, value)
                    .ThrowIfError();
            }

            internal static SCRSDK.CrDeviceSetting GetDeviceSetting(IntPtr pCamera, SCRSDK.SettingKey settingKey)
            {
                // Starting value only; the SDK overwrites it through the ref parameter on success.
                var crDeviceSetting = SCRSDK.CrDeviceSetting.CrDeviceSetting_Disable;
                RawSonySdk
                    .GetDeviceSetting(pCamera, settingKey, ref crDeviceSetting)
                    .ThrowIfError();
                return crDeviceSetting;
            }

            internal static void SetDeviceSetting(IntPtr pCamera, SCRSDK.SettingKey settingKey, SCRSDK.CrDeviceSetting value)
            {
                RawSonySdk
                    .SetDeviceSetting(pCamera, settingKey, value)
                    .ThrowIfError();
            }

            internal static void ShutterButtonDown(IntPtr pCamera)
            {
                RawSonySdk
                    .ShutterButtonDown(pCamera)
                    .ThrowIfError();
            }

            internal static void ShutterButtonUp(IntPtr pCamera)
            {
                RawSonySdk
                    .ShutterButtonUp(pCamera)
                    .ThrowIfError();
            }

            internal static void DownloadSettingsFile(IntPtr pCamera, string folder, string fileName)
            {
                RawSonySdk
                    .DownloadSettingsFile(pCamera, folder, fileName)
                    .ThrowIfError();
            }

            internal static void UploadSettingsFile(IntPtr pCamera, string fullFilePath)
            {
                RawSonySdk
                    .UploadSettingsFile(pCamera, fullFilePath)
                    .ThrowIfError();
            }

        }

        private bool _isDisposed;

        /// <summary>
        /// Releases the SDK whether reached from Dispose or from the finalizer, since the resource
        /// is native; _isDisposed makes repeated calls no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                IdiomaticSonySdk.Release();

                _isDisposed = true;
            }
        }

        ~SonyLib()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public SonyCameraHandle CreateCamera(CameraEvents.CameraCallbackFunctions cameraCallbackFunctions)
        {
            var cameraHandle = IdiomaticSonySdk.CreateCamera(cameraCallbackFunctions);
            return new SonyCameraHandle(this, cameraHandle);
        }

        /// <summary>
        /// Walks the current enumeration and matches on Id. The connect call uses the enumeration
        /// context and index, so it has to happen before the finally block ends the enumeration.
        /// </summary>
        public void ConnectCamera(SonyCameraHandle camera, string desiredId)
        {
            CameraDeviceIterationContext deviceContext = IdiomaticSonySdk.EnumerateAvailableDevices();
            try
            {
                for (int i = 0; i < deviceContext.nDevices; i++)
                {
                    SonyCameraDeviceInfo sonyCameraDeviceInfo = IdiomaticSonySdk.EnumerateAvailableDevicesGet(deviceContext.pContext, i);
                    if (desiredId == sonyCameraDeviceInfo.Id)
                    {
                        IdiomaticSonySdk.ConnectCamera(deviceContext.pContext, i, camera.Get());
                        return;
                    }
                }
                // Reached only when no enumerated device has the requested Id; the finally block
                // still ends the enumeration.
                throw new RuntimeException($"ConnectCamera failed; could not find camera {desiredId}.");
            }
            finally
            {
                IdiomaticSonySdk.EnumerateAvailableDevicesEnd(deviceContext.pContext);
            }
        }

        public void DisconnectCamera(SonyCameraHandle handle)
        {
            IdiomaticSonySdk.DisconnectCamera(handle.Get());
        }

        public void ReleaseCamera(SonyCameraHandle handle)
        {
            IdiomaticSonySdk.ReleaseCamera(handle.Get());
        }

        public void DeleteCamera(IntPtr handle)
        {
            IdiomaticSonySdk.DeleteCamera(handle);
        }

        public void SetSaveInfo(IntPtr pCamera, string saveToFolder, string fileNamePrefix, int startNumber)
        {
            IdiomaticSonySdk.SetSaveInfo(pCamera, saveToFolder, fileNamePrefix, startNumber);
        }

        public DeviceProperty[] GetDeviceProperties(IntPtr pCamera, SCRSDK.CrDevicePropertyCode[] crDevicePropertyCodesToQuery)
        {
            return IdiomaticSonySdk.GetDeviceProperties(pCamera, crDevicePropertyCodesToQuery);
        }

        public void SetDeviceProperty(IntPtr pCamera, SCRSDK.CrDevicePropertyCode crDevicePropertyCode, SCRSDK.CrDataType type, ulong value)
        {
            IdiomaticSonySdk.SetDeviceProperty(pCamera, crDevicePropertyCode, type, value);
        }

        public SCRSDK.CrDeviceSetting GetDeviceSetting(IntPtr pCamera, SCRSDK.SettingKey settingKey)
        {
            return IdiomaticSonySdk.GetDeviceSetting(pCamera, settingKey);
        }

        public void SetDeviceSetting(IntPtr pCamera, SCRSDK.SettingKey settingKey, SCRSDK.CrDeviceSetting value)
        {
            IdiomaticSonySdk.SetDeviceSetting(pCamera, settingKey, value);
        }

        public void ShutterButtonDown(IntPtr pCamera)
        {
            IdiomaticSonySdk.ShutterButtonDown(pCamera);
        }

        public void ShutterButtonUp(IntPtr pCamera)
        {
            IdiomaticSonySdk.ShutterButtonUp(pCamera);
        }

        public void DownloadSettingsFile(IntPtr pCamera, string folder, string fileName)
        {
            IdiomaticSonySdk.DownloadSettingsFile(pCamera, folder, fileName);
        }

        public void UploadSettingsFile(IntPtr pCamera, string fullFilePath)
        { 
            IdiomaticSonySdk.UploadSettingsFile(pCamera, fullFilePath);
        }
    }

    /// <summary>
    /// Only the disposing path decrements the shared count. _isDisposed ensures each handle gives
    /// up its reference at most once, so a repeated Dispose cannot push the count below its true
    /// value.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                CloseLibHandle();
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

/// <summary>
/// Native calls return this type, and values are converted across the boundary by
/// SonySdkResultMarshaller.
/// </summary>
[NativeMarshalling(typeof(SonySdkResultMarshaller))]
internal class SonySdkResult
{
    public string Message = "";
    public int Code;

    /// <summary>
    /// A zero code means success and returns silently. Otherwise the message holds the caller name,
    /// the SDK text, and the code as both its CrError name and hex value.
    /// </summary>
    public void ThrowIfError([CallerMemberName] string callingFunction = "")
    {
        if (Code != 0)
        { 
            throw new ApplicationException($"Sony SDK {callingFunction} failed. {Message} ({((SCRSDK.CrError)Code)} 0x{Code:x})");
        }
    }
}

[CustomMarshaller(typeof(SonySdkResult), MarshalMode.Default, typeof(SonySdkResultMarshaller))]
static unsafe class SonySdkResultMarshaller
{
    /// <summary>
    /// Matches the native layout: an int code followed by an inline 256-char message buffer, so the
    /// struct owns no separate allocation.
    /// </summary>
    internal ref struct SonyErrorUnmanaged
    {
        public int Code;

        public fixed char Message[256];
    }

    public static SonyErrorUnmanaged ConvertToUnmanaged(SonySdkResult managed)
    {
        var unmanaged = new SonyErrorUnmanaged { Code = managed.Code };
        var message = managed.Message ?? string.Empty;
        // At most 255 chars are copied, which leaves the last element of the zero-initialised
        // buffer as a terminator; a null message becomes empty.
        var length = Math.Min(message.Length, 255);
        message.AsSpan(0, length).CopyTo(new Span<char>(unmanaged.Message, 256));
        return unmanaged;
    }

    public static SonySdkResult ConvertToManaged(SonyErrorUnmanaged unmanaged)
    {
        // Copies all 256 chars out of the fixed buffer, then the message is cut at the first NUL,
        // so text after the terminator is dropped.
        var marshalledMessage = ArrayMarshaller<char, char>.AllocateContainerForManagedElements(unmanaged.Message, 256);
        ArrayMarshaller<char, char>.GetUnmanagedValuesSource(unmanaged.Message, 256).CopyTo(ArrayMarshaller<char, char>.GetManagedValuesDestination(marshalledMessage));
        return new SonySdkResult
        {
            Code = unmanaged.Code,
            Message = new string(marshalledMessage.TakeWhile(c => c != 0).ToArray()),
        };
    }

    /// <summary>
    /// Nothing to free, because the message lives inside the struct rather than in separately
    /// allocated memory.
    /// </summary>
    public static void Free(SonyErrorUnmanaged c)
    {
    }
}
