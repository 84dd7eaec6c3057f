using System.Runtime.InteropServices;

namespace Jallavia.Hardware.Sony
{
    internal static partial class RawSonySdk
    {
        private const string LibraryName = "SonyCameraRemoteSdkWrapper";

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_release")]
        internal static partial void Release();

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_enumerate_available_devices_end")]
        internal static partial void EnumerateAvailableDevicesEnd(nint context);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_delete_camera")]
        internal static partial void DeleteCamera(nint pCamera);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_get_sdk_version")]
        internal static partial void GetSdkVersion(ref CStringOutParameter version);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_init")]
        internal static partial SonySdkResult Init();

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_enumerate_available_devices_begin")]
        internal static partial SonySdkResult EnumerateAvailableDevicesBegin(ref nint iterationContext, ref int nDevices);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_enumerate_available_devices_get")]
        internal static partial SonySdkResult EnumerateAvailableDevicesGet(nint context, int index, ref CStringOutParameter id, ref CStringOutParameter model, ref CStringOutParameter connectionType);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_create_camera")]
        internal static partial nint CreateCamera(CameraEvents.CameraCallbackFunctions cameraCallbackFunctions);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_connect_camera")]
        internal static partial SonySdkResult ConnectCamera(nint pEnumerationContext, int index, nint pCamera);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_disconnect_camera")]
        internal static partial SonySdkResult DisconnectCamera(nint pCamera);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_release_camera")]
        internal static partial SonySdkResult ReleaseCamera(nint pCamera);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_set_save_info")]
        internal static partial SonySdkResult SetSaveInfo(nint pCamera, [MarshalAs(UnmanagedType.LPWStr)] string saveToFolder, [MarshalAs(UnmanagedType.LPWStr)] string fileNamePrefix, int startNumber);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_get_device_properties")]
        internal static partial SonySdkResult GetDeviceProperties(nint pCamera, SCRSDK.CrDevicePropertyCode[] codes, int nCodes, [In, Out] DeviceProperty[] properties, int nProperties, ref int nWritten);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_set_device_property")]
        internal static partial SonySdkResult SetDeviceProperty(nint pCamera, uint code, uint type, ulong value);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_get_device_setting")]
        internal static partial SonySdkResult GetDeviceSetting(nint pCamera, SCRSDK.SettingKey settingKey, ref SCRSDK.CrDeviceSetting value);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_set_device_setting")]
        internal static partial SonySdkResult SetDeviceSetting(nint pCamera, SCRSDK.SettingKey settingKey, SCRSDK.CrDeviceSetting value);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_shutter_button_down")]
        internal static partial SonySdkResult ShutterButtonDown(nint pCamera);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_shutter_button_up")]
        internal static partial SonySdkResult ShutterButtonUp(nint pCamera);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_download_settings_file")]
        internal static partial SonySdkResult DownloadSettingsFile(nint pCamera, [MarshalAs(UnmanagedType.LPWStr)] string folder, [MarshalAs(UnmanagedType.LPWStr)] string fileName);

        [LibraryImport(LibraryName, EntryPoint = "sony_camera_remote_sdk_upload_settings_file")]
        internal static partial SonySdkResult UploadSettingsFile(nint pCamera, [MarshalAs(UnmanagedType.LPWStr)] string fullFilePath);
    }
}
