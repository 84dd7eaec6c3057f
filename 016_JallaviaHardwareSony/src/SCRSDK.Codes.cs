namespace Jallavia.Hardware.Sony
{
    /// <summary>
    /// The SDK codes the driver names that SCRSDK.cs does not hold. All cross the native boundary
    /// as 32-bit values. CrError values follow the SDK's error groups; the property codes are
    /// this driver's numbering and must match the native wrapper in use (the stand-in in
    /// stubs/SonyCameraRemoteSdkWrapper uses the same numbers).
    /// </summary>
    public static partial class SCRSDK
    {
        public enum CrError : uint
        {
            CrError_None = 0x0000,
            CrError_Connect = 0x8200,
            CrError_Connect_Connect,
            CrError_Connect_ConnectIP,
            CrError_Connect_Release,
            CrError_Connect_GetProperty,
            CrError_Connect_SendCommand,
            CrError_Connect_HandlePlugin,
            CrError_Connect_Disconnected,
            CrError_Connect_TimeOut,
            CrError_Connect_FailRejected,
            CrError_Connect_FailBusy,
            CrError_Connect_FailUnspecified,
            CrError_Connect_Cancel,
            CrError_Connect_SessionAlreadyOpened,
            CrError_Connect_ContentsTransfer_NotSupported,
            CrError_Connect_SSH_NotSupported,
            CrError_Connect_SSH_InvalidParameter,
            CrError_Connect_SSH_ServerConnectFailed,
            CrError_Connect_SSH_ServerAuthenticationFailed,
            CrError_Connect_SSH_UserAuthenticationFailed,
            CrError_Connect_SSH_PortfowardFailed,
            CrError_Connect_SSH_GetFingerprintFailed,
            CrError_Connect_RemoteTransfer_NotSupported,
            CrWarning_Exposure_Started = 0x00020011,
        };

        public enum CrDevicePropertyCode : uint
        {
            CrDeviceProperty_DriveMode = 1,
            CrDeviceProperty_BatteryRemain,
            CrDeviceProperty_BatteryLevel,
            CrDeviceProperty_BatteryRemainDisplayUnit,
            CrDeviceProperty_BatteryRemainingInMinutes,
            CrDeviceProperty_BatteryRemainingInVoltage,
            CrDeviceProperty_SecondBatteryLevel,
            CrDeviceProperty_SecondBatteryRemain,
            CrDeviceProperty_TotalBatteryLevel,
            CrDeviceProperty_TotalBatteryRemain,
        };

        public enum CrLiveViewPropertyCode : uint
        {
        };

        public enum CrDownloadSettingFileType : uint
        {
        };

        public enum CrDriveMode : uint
        {
        };

        public enum SettingKey : uint
        {
            Setting_Key_EnableLiveView = 0,
        };

        public enum CrDeviceSetting : uint
        {
            CrDeviceSetting_Disable = 0,
        };
    }
}
