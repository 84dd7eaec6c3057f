/*
 * Builds the native table of callback function pointers handed to the camera library, one entry
 * per event. Each entry comes from a static delegate bound to a static handler on
 * CameraCallbackFunctions, so native calls land in those handlers rather than on any particular
 * instance. The marshaller converts only in the managed-to-native direction. It has no Free, since
 * the table holds no allocated memory, just pointers whose delegates live in static fields.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using static Jallavia.Hardware.Sony.CameraEvents;

namespace Jallavia.Hardware.Sony;

/// <summary>
/// ManagedToUnmanagedIn limits this marshaller to passing a CameraCallbackFunctions argument into
/// native code; nothing is read back.
/// </summary>
[CustomMarshaller(typeof(CameraCallbackFunctions), MarshalMode.ManagedToUnmanagedIn, typeof(CameraCallbackFunctionsMarshaller))]
internal static unsafe class CameraCallbackFunctionsMarshaller
{
	/// <summary>
	/// One delegate per callback, held for the life of the process: native code keeps the function
	/// pointers made from them, and a pointer does not keep its delegate alive.
	/// </summary>
	private static readonly CameraCallbackFunctions.OnConnectedCallback OnConnectedCbDelegate = CameraCallbackFunctions.OnConnectedCb;
	/// <summary>
	/// Static readonly initializers run before ConvertToUnmanaged first touches the class, so every
	/// delegate exists by the time a pointer is taken from it.
	/// </summary>
	private static readonly CameraCallbackFunctions.OnDisconnectedCallback OnDisconnectedCbDelegate = CameraCallbackFunctions.OnDisconnectedCb;
	private static readonly CameraCallbackFunctions.OnPropertyChangedCallback OnPropertyChangedCbDelegate = CameraCallbackFunctions.OnPropertyChangedCb;
	private static readonly CameraCallbackFunctions.OnLvPropertyChangedCallback OnLvPropertyChangedCbDelegate = CameraCallbackFunctions.OnLvPropertyChangedCb;
	private static readonly CameraCallbackFunctions.OnCompleteDownloadCallback OnCompleteDownloadCbDelegate = CameraCallbackFunctions.OnCompleteDownloadCb;
	private static readonly CameraCallbackFunctions.OnWarningCallback OnWarningCbDelegate = CameraCallbackFunctions.OnWarningCb;
	private static readonly CameraCallbackFunctions.OnWarningExtCallback OnWarningExtCbDelegate = CameraCallbackFunctions.OnWarningExtCb;
	private static readonly CameraCallbackFunctions.OnErrorCallback OnErrorCbDelegate = CameraCallbackFunctions.OnErrorCb;
	/// <summary>
	/// Each delegate's type, declared on CameraCallbackFunctions, fixes the signature of the
	/// native-callable stub made from it, so a handler's parameters must match what native code
	/// passes.
	/// </summary>
	private static readonly CameraCallbackFunctions.OnPropertyChangedCodesCallback OnPropertyChangedCodesCbDelegate = CameraCallbackFunctions.OnPropertyChangedCodesCb;
	private static readonly CameraCallbackFunctions.OnLvPropertyChangedCodesCallback OnLvPropertyChangedCodesCbDelegate = CameraCallbackFunctions.OnLvPropertyChangedCodesCb;
	private static readonly CameraCallbackFunctions.OnNotifyContentsTransferCallback OnNotifyContentsTransferCbDelegate = CameraCallbackFunctions.OnNotifyContentsTransferCb;
	private static readonly CameraCallbackFunctions.OnNotifyFTPTransferResultCallback OnNotifyFTPTransferResultCbDelegate = CameraCallbackFunctions.OnNotifyFTPTransferResultCb;
	private static readonly CameraCallbackFunctions.OnNotifyRemoteTransferResult1Callback OnNotifyRemoteTransferResult1CbDelegate = CameraCallbackFunctions.OnNotifyRemoteTransferResult1Cb;
	private static readonly CameraCallbackFunctions.OnNotifyRemoteTransferResult2Callback OnNotifyRemoteTransferResult2CbDelegate = CameraCallbackFunctions.OnNotifyRemoteTransferResult2Cb;
	private static readonly CameraCallbackFunctions.OnNotifyRemoteTransferContentsListChangedCallback OnNotifyRemoteTransferContentsListChangedCbDelegate = CameraCallbackFunctions.OnNotifyRemoteTransferContentsListChangedCb;
	private static readonly CameraCallbackFunctions.OnReceivePlaybackTimeCodeCallback OnReceivePlaybackTimeCodeCbDelegate = CameraCallbackFunctions.OnReceivePlaybackTimeCodeCb;
	private static readonly CameraCallbackFunctions.OnReceivePlaybackDataCallback OnReceivePlaybackDataCbDelegate = CameraCallbackFunctions.OnReceivePlaybackDataCb;
	/// <summary>
	/// Adding a callback takes three matching edits: a delegate field here, an assignment in
	/// ConvertToUnmanaged, and a field in CameraCallbackFunctionsUnmanaged at the position native
	/// code expects.
	/// </summary>
	private static readonly CameraCallbackFunctions.OnNotifyRemoteFirmwareUpdateResultCallback OnNotifyRemoteFirmwareUpdateResultCbDelegate = CameraCallbackFunctions.OnNotifyRemoteFirmwareUpdateResultCb;

	/// <summary>
	/// The instance argument is ignored: every pointer comes from the static delegate fields above,
	/// so all instances marshal to the same table.
	/// </summary>
	public static CameraCallbackFunctionsUnmanaged ConvertToUnmanaged(CameraCallbackFunctions c)
	{
		// Assignment order in this initializer does not matter; only the declaration order of the
		// struct fields fixes where each pointer sits.
		return new()
		{
			onConnectedCb = Marshal.GetFunctionPointerForDelegate(OnConnectedCbDelegate),
			onDisconnectedCb = Marshal.GetFunctionPointerForDelegate(OnDisconnectedCbDelegate),
			onPropertyChangedCb = Marshal.GetFunctionPointerForDelegate(OnPropertyChangedCbDelegate),
			onLvPropertyChangedCb = Marshal.GetFunctionPointerForDelegate(OnLvPropertyChangedCbDelegate),
			onCompleteDownloadCb = Marshal.GetFunctionPointerForDelegate(OnCompleteDownloadCbDelegate),
			onWarningCb = Marshal.GetFunctionPointerForDelegate(OnWarningCbDelegate),
			onWarningExtCb = Marshal.GetFunctionPointerForDelegate(OnWarningExtCbDelegate),
			onErrorCb = Marshal.GetFunctionPointerForDelegate(OnErrorCbDelegate),
			onPropertyChangedCodesCb = Marshal.GetFunctionPointerForDelegate(OnPropertyChangedCodesCbDelegate),
			onLvPropertyChangedCodesCb = Marshal.GetFunctionPointerForDelegate(OnLvPropertyChangedCodesCbDelegate),
			onNotifyContentsTransferCb = Marshal.GetFunctionPointerForDelegate(OnNotifyContentsTransferCbDelegate),
			onNotifyFTPTransferResultCb = Marshal.GetFunctionPointerForDelegate(OnNotifyFTPTransferResultCbDelegate),
			onNotifyRemoteTransferResult1Cb = Marshal.GetFunctionPointerForDelegate(OnNotifyRemoteTransferResult1CbDelegate),
			onNotifyRemoteTransferResult2Cb = Marshal.GetFunctionPointerForDelegate(OnNotifyRemoteTransferResult2CbDelegate),
			onNotifyRemoteTransferContentsListChangedCb = Marshal.GetFunctionPointerForDelegate(OnNotifyRemoteTransferContentsListChangedCbDelegate),
			onReceivePlaybackTimeCodeCb = Marshal.GetFunctionPointerForDelegate(OnReceivePlaybackTimeCodeCbDelegate),
			onReceivePlaybackDataCb = Marshal.GetFunctionPointerForDelegate(OnReceivePlaybackDataCbDelegate),
			onNotifyRemoteFirmwareUpdateResultCb = Marshal.GetFunctionPointerForDelegate(OnNotifyRemoteFirmwareUpdateResultCbDelegate)
		};
	}

	/// <summary>
	/// Fields are laid out sequentially in declaration order, and native code reads each pointer by
	/// its offset. Reordering, inserting or removing a field shifts every entry after it, and
	/// native code would then call the wrong handler. With 18 nint fields, the struct is 144 bytes
	/// in a 64-bit process and 72 in a 32-bit one.
	/// </summary>
	internal struct CameraCallbackFunctionsUnmanaged
	{
		/// <summary>
		/// nint is pointer-sized, so it matches a native function pointer on either bitness.
		/// </summary>
		public nint onConnectedCb;
		public nint onDisconnectedCb;
		public nint onPropertyChangedCb;
		public nint onLvPropertyChangedCb;
		public nint onCompleteDownloadCb;
		public nint onWarningCb;
		public nint onWarningExtCb;
		/// <summary>
		/// Eighth entry, at offset 56 in a 64-bit process (7 × 8 bytes).
		/// </summary>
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
		/// <summary>
		/// Last entry, at offset 136 in a 64-bit process (17 × 8 bytes).
		/// </summary>
		public nint onNotifyRemoteFirmwareUpdateResultCb;
	}
}
