using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using static Jallavia.Hardware.Sony.CameraEvents;

namespace Jallavia.Hardware.Sony;

/// <summary>
/// Stateless marshaller used only when the callback table is passed into native code; there is no
/// Free and no managed conversion back.
/// </summary>
[CustomMarshaller(typeof(CameraCallbackFunctions), MarshalMode.ManagedToUnmanagedIn, typeof(CameraCallbackFunctionsMarshaller))]
internal static class CameraCallbackFunctionsMarshaller
{
	/// <summary>
	/// The instance argument is ignored: every pointer comes from static delegate members, so all
	/// instances marshal to the same table. Those statics must stay referenced for as long as
	/// native code may call back, because a function pointer does not keep its delegate alive.
	/// </summary>
	public static CameraCallbackFunctionsUnmanaged ConvertToUnmanaged(CameraCallbackFunctions c)
	{
		return new()
		{
			onConnectedCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnConnectedCallback>(CameraCallbackFunctions.OnConnectedCb),
			onDisconnectedCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnDisconnectedCallback>(CameraCallbackFunctions.OnDisconnectedCb),
			onPropertyChangedCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnPropertyChangedCallback>(CameraCallbackFunctions.OnPropertyChangedCb),
			onLvPropertyChangedCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnLvPropertyChangedCallback>(CameraCallbackFunctions.OnLvPropertyChangedCb),
			onCompleteDownloadCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnCompleteDownloadCallback>(CameraCallbackFunctions.OnCompleteDownloadCb),
			onWarningCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnWarningCallback>(CameraCallbackFunctions.OnWarningCb),
			onWarningExtCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnWarningExtCallback>(CameraCallbackFunctions.OnWarningExtCb),
			onErrorCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnErrorCallback>(CameraCallbackFunctions.OnErrorCb),
			onPropertyChangedCodesCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnPropertyChangedCodesCallback>(CameraCallbackFunctions.OnPropertyChangedCodesCb),
			onLvPropertyChangedCodesCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnLvPropertyChangedCodesCallback>(CameraCallbackFunctions.OnLvPropertyChangedCodesCb),
			onNotifyContentsTransferCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnNotifyContentsTransferCallback>(CameraCallbackFunctions.OnNotifyContentsTransferCb),
			onNotifyFTPTransferResultCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnNotifyFTPTransferResultCallback>(CameraCallbackFunctions.OnNotifyFTPTransferResultCb),
			onNotifyRemoteTransferResult1Cb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnNotifyRemoteTransferResult1Callback>(CameraCallbackFunctions.OnNotifyRemoteTransferResult1Cb),
			onNotifyRemoteTransferResult2Cb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnNotifyRemoteTransferResult2Callback>(CameraCallbackFunctions.OnNotifyRemoteTransferResult2Cb),
			onNotifyRemoteTransferContentsListChangedCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnNotifyRemoteTransferContentsListChangedCallback>(CameraCallbackFunctions.OnNotifyRemoteTransferContentsListChangedCb),
			onReceivePlaybackTimeCodeCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnReceivePlaybackTimeCodeCallback>(CameraCallbackFunctions.OnReceivePlaybackTimeCodeCb),
			onReceivePlaybackDataCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnReceivePlaybackDataCallback>(CameraCallbackFunctions.OnReceivePlaybackDataCb),
			onNotifyRemoteFirmwareUpdateResultCb = Marshal.GetFunctionPointerForDelegate<CameraCallbackFunctions.OnNotifyRemoteFirmwareUpdateResultCallback>(CameraCallbackFunctions.OnNotifyRemoteFirmwareUpdateResultCb)
		};
	}

	/// <summary>
	/// Native code reads this as a plain table of function pointers, so the field order and count
	/// must match the native callback struct exactly. Inserting, removing or reordering a field
	/// shifts every later slot.
	/// </summary>
	internal struct CameraCallbackFunctionsUnmanaged
	{
		/// <summary>
		/// Each slot is pointer-sized, so the table is 18 pointers: 144 bytes on a 64-bit process.
		/// </summary>
		public nint onConnectedCb;
		public nint onDisconnectedCb;
		public nint onPropertyChangedCb;
		public nint onLvPropertyChangedCb;
		public nint onCompleteDownloadCb;
		public nint onWarningCb;
		public nint onWarningExtCb;
		public nint onErrorCb;
		public nint onPropertyChangedCodesCb;
		public nint onLvPropertyChangedCodesCb;
		public nint onNotifyContentsTransferCb;
		public nint onNotifyFTPTransferResultCb;
		public nint onNotifyRemoteTransferResult1Cb;
		public nint onNotifyRemoteTransferResult2Cb;
		public nint onNotifyRemoteTransferContentsListChangedCb;
		public nint onReceivePlaybackTimeCodeCb;
		public nint onReceivePlaybackDataCb;
		public nint onNotifyRemoteFirmwareUpdateResultCb;
	}
}
