/*
 * Declares the camera operations the Sony wrapper uses: discovering cameras, creating, connecting,
 * releasing and deleting them, reading and writing properties and settings, pressing the shutter,
 * and moving settings files. Most calls after creation take the camera's raw pointer. The static
 * GetSdkVersion needs no instance.
 */
using System.Collections.Generic;

namespace Jallavia.Hardware.Sony;

public interface ISonyLib
{
    public static string GetSdkVersion()
    {
        // The SDK writes the version text into this out buffer of size 256, and ToString turns the
        // buffer back into a managed string.
        var version = new CStringOutParameter(256);
        RawSonySdk.GetSdkVersion(ref version);
        return version.ToString();
    }
    List<SonyCameraDeviceInfo> ListDetectedCameras();
    SonyCameraHandle CreateCamera(CameraEvents.CameraCallbackFunctions cameraCallbackFunctions);
    void ConnectCamera(SonyCameraHandle camera, string desiredId);
    void DisconnectCamera(SonyCameraHandle handle);
    void ReleaseCamera(SonyCameraHandle handle);
    void DeleteCamera(nint handle);
    void SetSaveInfo(nint pCamera, string saveToFolder, string fileNamePrefix, int startNumber);
    DeviceProperty[] GetDeviceProperties(nint pCamera, SCRSDK.CrDevicePropertyCode[] crDevicePropertyCodesToQuery);
    void SetDeviceProperty(
        nint pCamera,
        SCRSDK.CrDevicePropertyCode crDevicePropertyCode,
        SCRSDK.CrDataType type,
        ulong value);
    SCRSDK.CrDeviceSetting GetDeviceSetting(nint pCamera, SCRSDK.SettingKey settingKey);
    void SetDeviceSetting(nint pCamera, SCRSDK.SettingKey settingKey, SCRSDK.CrDeviceSetting value);
    void ShutterButtonDown(nint pCamera);
    void ShutterButtonUp(nint pCamera);
    void DownloadSettingsFile(nint pCamera, string folder, string fileName);
    void UploadSettingsFile(nint pCamera, string fullFilePath);
}
