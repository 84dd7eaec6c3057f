/*
 * Wraps the native SpecSensor.dll camera API for managed callers through one lazily created object
 * whose constructor loads the library using a license path from appsettings.json. The public SI_
 * wrappers share one pattern: take the static NativeApiLock, run the foreign-thread check and
 * optional debug log, call the native entry point, and pass its return code to CheckError, which
 * turns any non-zero code into a CodedException carrying the native error text. SI_Wait and
 * SI_WaitRaw skip the lock, so a frame wait does not stall other commands. Calls are expected on
 * the SpecSensor thread; calls from elsewhere are counted, and the first ten are logged with a
 * stack trace. GetEnumList and SetEnumValue combine several wrapped calls, and each of those calls
 * takes the lock on its own.
 */
using NLog;
using System.Runtime.CompilerServices;
using System.Reflection;
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using Jallavia.Breeze.Api.ErrorHandling;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;

namespace Jallavia.Hardware.Dorvolor;

/// <summary>
/// Instances are created only through Instance(), so every caller in the process shares one object;
/// the lock, the foreign-call counter and the settings live in static fields.
/// </summary>
public class SpecSensorLib
{
    /// <summary>
    /// Raw C runtime copy of count bytes between two unmanaged addresses, with no bounds checking
    /// and no lock; count is an int, so one call copies at most int.MaxValue bytes.
    /// </summary>
    [DllImport("msvcrt.dll")]
    public static extern nint memcpy(IntPtr dest, IntPtr src, int count);

    /// <summary>
    /// The delegate passed here is marshaled to a native function pointer, and that pointer does
    /// not keep the managed delegate alive, so the caller must hold a reference to it for as long
    /// as it stays registered.
    /// </summary>
    [DllImport("SpecSensor.dll", EntryPoint = "SI_RegisterFeatureCallback", CharSet = CharSet.Unicode)]
    private static extern int SI_RegisterFeatureCallbackNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, FeatureCallbackFunction function, IntPtr context);
    /// <summary>
    /// Signature the native library calls back with for a feature event; the feature name arrives
    /// as a UTF-16 string and the int result goes back to native code.
    /// </summary>
    public delegate int FeatureCallbackFunction(nint handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, IntPtr context);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_UnregisterFeatureCallback", CharSet = CharSet.Unicode)]
    private static extern int SI_UnregisterFeatureCallbackNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, FeatureCallbackFunction function);

    /// <summary>
    /// MarshalAs I1 marshals the out bool as a single byte instead of the default four-byte Win32
    /// BOOL, matching a one-byte native bool; the other bool imports follow the same rule.
    /// </summary>
    [DllImport("SpecSensor.dll", EntryPoint = "SI_IsImplemented", CharSet = CharSet.Unicode)]
    private static extern int SI_IsImplementedNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, [MarshalAs(UnmanagedType.I1)] out bool implemented);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_IsReadOnly", CharSet = CharSet.Unicode)]
    private static extern int SI_IsReadOnlyNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, [MarshalAs(UnmanagedType.I1)] out bool isReadOnly);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_IsWritable", CharSet = CharSet.Unicode)]
    private static extern int SI_IsWritableNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, [MarshalAs(UnmanagedType.I1)] out bool isWritable);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_IsReadable", CharSet = CharSet.Unicode)]
    private static extern int SI_IsReadableNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, [MarshalAs(UnmanagedType.I1)] out bool isWritable);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_GetInt", CharSet = CharSet.Unicode)]
    private static extern int SI_GetIntNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, out long returnValue);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_GetIntMax", CharSet = CharSet.Unicode)]
    private static extern int SI_GetIntMaxNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, out long returnValue);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_GetEnumCount", CharSet = CharSet.Unicode)]
    private static extern int SI_GetEnumCountNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, out int returnValue);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_GetFloat", CharSet = CharSet.Unicode)]
    private static extern int SI_GetFloatNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, out double returnValue);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_GetFloatMin", CharSet = CharSet.Unicode)]
    private static extern int SI_GetFloatMinNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, out double returnValue);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_GetFloatMax", CharSet = CharSet.Unicode)]
    private static extern int SI_GetFloatMaxNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, out double returnValue);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_GetBool", CharSet = CharSet.Unicode)]
    private static extern int SI_GetBoolNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, [MarshalAs(UnmanagedType.I1)] out bool returnValue);

    /// <summary>
    /// The caller supplies the output buffer and its capacity in UTF-16 characters, as
    /// CharSet.Unicode implies; the wrappers below size it at 4096.
    /// </summary>
    [DllImport("SpecSensor.dll", EntryPoint = "SI_GetEnumStringByIndex", CharSet = CharSet.Unicode)]
    private static extern int SI_GetEnumStringByIndexNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, int index, StringBuilder output, int outputLength);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_GetEnumIndex", CharSet = CharSet.Unicode)]
    private static extern int SI_GetEnumIndexNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, out int returnValue);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_GetString", CharSet = CharSet.Unicode)]
    private static extern int SI_GetStringNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, StringBuilder stringBuffer, int stringLength);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_GetFeatureType", CharSet = CharSet.Unicode)]
    private static extern int SI_GetFeatureTypeNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, StringBuilder stringBuffer, int stringLength);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_SetFloat", CharSet = CharSet.Unicode)]
    private static extern int SI_SetFloatNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, double value);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_SetInt", CharSet = CharSet.Unicode)]
    private static extern int SI_SetIntNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, long value);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_SetBool", CharSet = CharSet.Unicode)]
    private static extern int SI_SetBoolNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, [MarshalAs(UnmanagedType.I1)] bool value);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_SetEnumIndex", CharSet = CharSet.Unicode)]
    private static extern int SI_SetEnumIndexNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, int value);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_SetString", CharSet = CharSet.Unicode)]
    private static extern int SI_SetStringNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, [MarshalAs(UnmanagedType.LPWStr)] string value);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_Command", CharSet = CharSet.Unicode)]
    private static extern int SI_CommandNative(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature);

    /// <summary>
    /// Returns a pointer to a native wide string rather than a managed string; callers convert it
    /// with Marshal.PtrToStringUni and do not free it.
    /// </summary>
    [DllImport("SpecSensor.dll", EntryPoint = "SI_GetErrorString", CharSet = CharSet.Unicode)]
    private static extern IntPtr SI_GetErrorStringNative(int errorCode);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_Load", CharSet = CharSet.Unicode)]
    private static extern int SI_LoadNative([MarshalAs(UnmanagedType.LPWStr)] string licensePath);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_Unload", CharSet = CharSet.Unicode)]
    private static extern int SI_UnloadNative();

    /// <summary>
    /// On success, handle receives the device handle that every per-device wrapper in this class
    /// takes.
    /// </summary>
    [DllImport("SpecSensor.dll", EntryPoint = "SI_Open", CharSet = CharSet.Unicode)]
    private static extern int SI_OpenNative(int deviceIndex, out IntPtr handle);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_Close", CharSet = CharSet.Unicode)]
    private static extern int SI_CloseNative(IntPtr handle);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_RegisterDataCallback", CharSet = CharSet.Unicode)]
    private static extern int SI_RegisterDataCallbackNative(IntPtr handle, DataCallbackFunction function, IntPtr context);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_UnregisterDataCallback", CharSet = CharSet.Unicode)]
    private static extern int SI_UnregisterDataCallbackNative(IntPtr handle);

    /// <summary>
    /// frameBuffer receives the address of a native buffer of bufferSize; it is released with
    /// SI_DisposeBuffer on the same handle.
    /// </summary>
    [DllImport("SpecSensor.dll", EntryPoint = "SI_CreateBuffer", CharSet = CharSet.Unicode)]
    private static extern int SI_CreateBufferNative(IntPtr handle, long bufferSize, out IntPtr frameBuffer);

    [DllImport("SpecSensor.dll", EntryPoint = "SI_DisposeBuffer", CharSet = CharSet.Unicode)]
    private static extern int SI_DisposeBufferNative(IntPtr handle, IntPtr bufferAddress);

    /// <summary>
    /// frameSize and frameNumber are passed by reference, so the native call can both read and
    /// update them.
    /// </summary>
    [DllImport("SpecSensor.dll", EntryPoint = "SI_Wait", CharSet = CharSet.Unicode)]
    private static extern int SI_WaitNative(IntPtr handle, IntPtr bufferAddress, ref long frameSize, ref long frameNumber, long timeout);

    /// <summary>
    /// Data callback signature: native code passes the buffer address, the frame's size and number,
    /// and the context pointer given at registration.
    /// </summary>
    public delegate int DataCallbackFunction(IntPtr bufferAddress, long frameSize, long frameNumber, IntPtr context);

    /// <summary>
    /// Set by Instance on first use and reset to null by ClearInstance, which makes the next
    /// Instance call build a new object and load the library again.
    /// </summary>
    private static SpecSensorLib? _instance;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Read once when the type is first used. The JSON file is optional and a missing key yields
    /// false, so extended logging stays off unless the setting is true, and a change to the file
    /// takes effect only after a restart.
    /// </summary>
    private static readonly bool EnableExtendedLogging = new ConfigurationBuilder()
       .SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json", optional: true)
       .Build().GetValue<bool>($"DorvolorSettings:{nameof(EnableExtendedLogging)}");

    /// <summary>
    /// If the file or the DorvolorSettings:LicensePath key is missing, the fixed public-documents
    /// path is used. Like the flag above, it is read once.
    /// </summary>
    private static readonly string LicenseFilePath = new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json", optional: true)
        .Build().GetValue($"DorvolorSettings:LicensePath",
        "C:/Users/Public/Documents/Dorvolor/SpecSensor.lic");

    /// <summary>
    /// Static, so it serializes native calls from every locked wrapper in the process; SI_Wait and
    /// SI_WaitRaw run outside it.
    /// </summary>
    private static readonly object NativeApiLock = new();
    /// <summary>
    /// Readonly and initialized to IntPtr.Zero, so it is always the zero pointer.
    /// </summary>
    public static readonly IntPtr SiSystem = IntPtr.Zero;

    // Counts native calls that arrive on a thread other than the SpecSensor thread.
    private static long _foreignThreadCalls;

    /// <summary>
    /// Number of native Dorvolor calls observed on a thread other than the
    /// SpecSensor thread since the last <see cref="ResetForeignThreadCalls"/>.
    /// </summary>
    public static long ForeignThreadCalls => Interlocked.Read(ref _foreignThreadCalls);

    /// <summary>
    /// Interlocked.Exchange writes the 64-bit counter atomically, so ForeignThreadCalls never reads
    /// a half-written value; the next foreign call after a reset is numbered 1 and is logged again.
    /// </summary>
    public static void ResetForeignThreadCalls() => Interlocked.Exchange(ref _foreignThreadCalls, 0);

    /// <summary>
    /// Returns at once on the SpecSensor thread; otherwise it only counts and possibly warns, and
    /// it never stops the call that invoked it.
    /// </summary>
    private static void CheckThread(string function)
    {
        if (SpecSensorThread.Instance.IsCurrentThread)
            return;

        // Increment returns the new total, so concurrent offenders each get a distinct number;
        // with 12 foreign calls since a reset, numbers 1 to 10 are logged and 11 and 12 are only
        // counted.
        long n = Interlocked.Increment(ref _foreignThreadCalls);

        // Warn for the first few offenders only.
        if (n <= 10)
            Logger.Warn($"{function} called outside the SpecSensor thread (#{n}); camera commands from other " +
                $"threads time out (-1101) and break the camera link. {Environment.StackTrace}");
    }

    /// <summary>
    /// Builds the list with one native call for the count and one per index, each taking
    /// NativeApiLock separately, so the list is not one atomic snapshot. The position in the array
    /// equals the native enum index, which SetEnumValue relies on. A count of 3 yields indices 0, 1
    /// and 2; a count of 0 gives an empty array.
    /// </summary>
    public string[] GetEnumList(IntPtr handle, string feature)
    {
        // Throws a plain Exception before any enum call when the feature is absent; an error code
        // from the native check itself surfaces as a CodedException from CheckError.
        VerifyIsImplemented(handle, feature);
        var retList = new List<string>();

        long maxEnumValue = SI_GetEnumCount(handle, feature);

        for (int i = 0; i < maxEnumValue; i++)
        {
            retList.Add(SI_GetEnumStringByIndex(handle, feature, i));
        }

        return retList.ToArray();
    }

    public void VerifyIsImplemented(IntPtr handle, string feature)
    {
        if (!SI_IsImplemented(handle, feature))
        {
            throw new Exception($"The requested feature '{feature}' is not supported by the specified handle.");
        }
    }

    /// <summary>
    /// Maps a display string to its index by linear search and then sets that index. Matching uses
    /// string.Equals, which is ordinal and case-sensitive, and the first match wins. For the list
    /// A, B, C and enumToSet B, the loop reaches i = 1 and calls SI_SetEnumIndex with 1.
    /// </summary>
    public void SetEnumValue(IntPtr handle, string feature, string enumToSet)
    {
        string[] enumList = GetEnumList(handle, feature);

        // i is tracked by hand alongside foreach, so it is incremented only after an entry that
        // does not match.
        int i = 0;
        foreach (string enumEntry in enumList)
        {
            if (enumEntry.Equals(enumToSet))
            {
                SI_SetEnumIndex(handle, feature, i);
                return;
            }
            i++;
        }

        var errorMessage = new StringBuilder();

        // When nothing matches, the message lists every available entry on one line, as in " -A -B
        // -C", and a CodedException is thrown.
        errorMessage.Append($"The specified enum '{enumToSet}' did not exist within the feature '{feature}'. List of available enums to use:\n");
        foreach (string enumEntry in enumList)
            errorMessage.Append(" -" + enumEntry);

        throw new CodedException(CodedMessage.DorvolorError, errorMessage.ToString());
    }

    /// <summary>
    /// Every non-zero code ends in a CodedException, and zero returns silently. The message lookup
    /// sits inside try, so a failure while fetching the text still produces a CodedException; that
    /// one carries only the code, and the original exception is only logged.
    /// </summary>
    private void CheckError(int errorCode)
    {
        if (errorCode == 0) return;
        string message;
        try
        {
            // This call also runs the thread check, so an error on a foreign thread adds a second
            // count to ForeignThreadCalls.
            LogNativeCallForDebug("SI_GetErrorString", errorCode);
            message = Marshal.PtrToStringUni(SI_GetErrorStringNative(errorCode));
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"Unknown exception when getting error code. Code was: {errorCode}");
            throw new CodedException(CodedMessage.DorvolorError, $"Unknown exception when getting error code. Code was: {errorCode}");
        }
        // The error is logged before the throw, so it is recorded even when a caller catches and
        // discards the exception.
        Logger.Error($"Error from SpecSensor. Error message was: {message}. Code was: {errorCode}");
        throw new CodedException(CodedMessage.DorvolorError, $"Error from SpecSensor. Error message was: {message}. Code was: {errorCode}");
    }

    /// <summary>
    /// The thread check runs before the flag test, so foreign calls are counted and warned about
    /// even when extended logging is off; only the Debug line depends on the flag. The caller
    /// builds the params array on every call regardless of the flag.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void LogNativeCallForDebug(string function, params object[] args)
    {
        CheckThread(function);
        if (!EnableExtendedLogging)
            return;

        // This method maps every native function 'call' from C# to the .dll
        // Use this if you want to have a debug for which functions the Dorvolor library calls.

        Logger.Debug("Calling native function " + function + " with args: " + String.Join(", ", args.Select(arg => arg.ToString())));

    }

    /// <summary>
    /// Set by the constructor; it stays null if the version lookup throws, because that failure is
    /// only logged.
    /// </summary>
    public Version CurrentVersion { get; }

    public List<Version> InstalledVersions { get; }
    #region Public API

    /// <summary>
    /// Loading comes first. If SI_Load fails, the constructor throws a CodedException that carries
    /// the native message, Instance stores nothing, and the next Instance call tries again. Version
    /// lookup runs afterwards, and its failures never stop construction.
    /// </summary>
    private SpecSensorLib()
    {
        try
        {
            SI_Load(LicenseFilePath);
        }
        catch (Exception ex)
        {
            throw new CodedException(CodedMessage.DorvolorError, $"Failed to initialize SpecSensor library.\n\nReason given was:\n{ex.Message}");
        }

        try
        {
            CurrentVersion = SpecSensorHelper.GetVersion();
            InstalledVersions = SpecSensorHelper.GetInstalledVersions();
        }
        catch (UnauthorizedAccessException e)
        {
            Logger.Error($"Access denied: {e.Message}");
        }
        catch (Exception ex)
        {
            Logger.Error($"An error occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// Unloads the native library and drops the singleton. Any unload error is swallowed so the
    /// reference is cleared in every case; with no instance it does nothing.
    /// </summary>
    public static void ClearInstance()
    {
        if (_instance != null)
        {
            try
            {
                _instance.SI_Unload();
            }
            catch { }
            _instance = null;
        }
    }

    /// <summary>
    /// Unlike CheckThread, this warning is neither throttled nor counted, so each off-thread access
    /// logs a full stack trace.
    /// </summary>
    public static SpecSensorLib Instance()
    {
        if (!SpecSensorThread.Instance.IsCurrentThread)
            Logger.Warn("SpecSensorLib used outside the SpecSensor thread; camera commands will time out (-1101). " + Environment.StackTrace);
        // Created on the first call; a failed construction leaves _instance null.
        return _instance ??= new SpecSensorLib();
    }

    /// <summary>
    /// Every locked wrapper shares this shape: take NativeApiLock, run the thread check and
    /// optional log, call native code, then CheckError. The check runs inside the lock, so the
    /// error message is fetched before any other locked wrapper runs.
    /// </summary>
    public void SI_RegisterFeatureCallback(IntPtr handle, string feature, FeatureCallbackFunction function, IntPtr context)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_RegisterFeatureCallback), handle, feature, function, context);
            CheckError(SI_RegisterFeatureCallbackNative(handle, feature, function, context));
        }
    }

    public void SI_UnregisterFeatureCallback(IntPtr handle, string feature, FeatureCallbackFunction function)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_UnregisterFeatureCallback), handle, feature, function);
            CheckError(SI_UnregisterFeatureCallbackNative(handle, feature, function));
        }
    }

    /// <summary>
    /// The out value is returned only when the code is zero; otherwise CheckError throws and the
    /// value is discarded.
    /// </summary>
    public bool SI_IsImplemented(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_IsImplemented), handle, feature);
            CheckError(SI_IsImplementedNative(handle, feature, out bool value));
            return value;
        }
    }

    public bool SI_IsReadOnly(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_IsReadOnly), handle, feature);
            CheckError(SI_IsReadOnlyNative(handle, feature, out bool value));
            return value;
        }
    }

    public bool SI_IsWritable(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_IsWritable), handle, feature);
            CheckError(SI_IsWritableNative(handle, feature, out bool value));
            return value;
        }
    }

    public bool SI_IsReadable(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_IsReadable), handle, feature);
            CheckError(SI_IsReadableNative(handle, feature, out bool value));
            return value;
        }
    }

    /// <summary>
    /// With log false, the debug line is skipped but the thread check still runs, so a caller that
    /// polls a value can keep the extended log quiet without hiding foreign-thread use.
    /// </summary>
    public long SI_GetInt(IntPtr handle, string feature, bool log = true)
    {
        lock (NativeApiLock)
        {
            if (log)
                LogNativeCallForDebug(nameof(SI_GetInt), handle, feature);
            else
                CheckThread(nameof(SI_GetInt));
            CheckError(SI_GetIntNative(handle, feature, out long value));
            return value;
        }
    }

    public long SI_GetIntMax(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_GetIntMax), handle, feature);
            CheckError(SI_GetIntMaxNative(handle, feature, out long value));
            return value;
        }
    }

    /// <summary>
    /// The native call writes an int, which is widened to long here; GetEnumList loops up to this
    /// count.
    /// </summary>
    public long SI_GetEnumCount(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_GetEnumCount), handle, feature);
            CheckError(SI_GetEnumCountNative(handle, feature, out var value));
            return value;
        }
    }

    public double SI_GetFloat(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_GetFloat), handle, feature);
            CheckError(SI_GetFloatNative(handle, feature, out double value));
            return value;
        }
    }

    public double SI_GetFloatMin(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_GetFloatMin), handle, feature);
            CheckError(SI_GetFloatMinNative(handle, feature, out double value));
            return value;
        }
    }

    public double SI_GetFloatMax(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_GetFloatMax), handle, feature);
            CheckError(SI_GetFloatMaxNative(handle, feature, out double value));
            return value;
        }
    }

    public bool SI_GetBool(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_GetBool), handle, feature);
            CheckError(SI_GetBoolNative(handle, feature, out bool value));
            return value;
        }
    }

    /// <summary>
    /// A 4096-character buffer is allocated on each call and its Capacity is passed as the length;
    /// the result is the text up to the first null terminator.
    /// </summary>
    public string SI_GetEnumStringByIndex(IntPtr handle, string feature, int index)
    {
        lock (NativeApiLock)
        {
            var output = new StringBuilder(4096);
            LogNativeCallForDebug(nameof(SI_GetEnumStringByIndex), handle, feature, index);
            CheckError(SI_GetEnumStringByIndexNative(handle, feature, index, output, output.Capacity));
            return output.ToString();
        }
    }

    public int SI_GetEnumIndex(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            // Logs and counts under the name SI_GetEnumIndexNative, whereas the other wrappers use
            // their own method name, so search the logs for that name.
            LogNativeCallForDebug("SI_GetEnumIndexNative", handle, feature);
            CheckError(SI_GetEnumIndexNative(handle, feature, out int value));
            return value;
        }
    }

    public string SI_GetString(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            var stringBuffer = new StringBuilder(4096);
            LogNativeCallForDebug(nameof(SI_GetString), handle, feature);
            CheckError(SI_GetStringNative(handle, feature, stringBuffer, stringBuffer.Capacity));
            return stringBuffer.ToString();
        }
    }

    /// <summary>
    /// Returns the feature's type as text, using the same 4096-character buffer scheme as
    /// SI_GetString.
    /// </summary>
    public string SI_GetFeatureType(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            var stringBuffer = new StringBuilder(4096);
            LogNativeCallForDebug(nameof(SI_GetFeatureType), handle, feature);
            CheckError(SI_GetFeatureTypeNative(handle, feature, stringBuffer, stringBuffer.Capacity));
            return stringBuffer.ToString();
        }
    }

    public void SI_SetFloat(IntPtr handle, string feature, double value)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_SetFloat), handle, feature, value);
            CheckError(SI_SetFloatNative(handle, feature, value));
        }
    }

    public void SI_SetInt(IntPtr handle, string feature, long value)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_SetInt), handle, feature, value);
            CheckError(SI_SetIntNative(handle, feature, value));
        }
    }

    public void SI_SetBool(IntPtr handle, string feature, bool value)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_SetBool), handle, feature, value);
            CheckError(SI_SetBoolNative(handle, feature, value));
        }
    }

    /// <summary>
    /// value is a zero-based position as produced by GetEnumList; SetEnumValue is the entry point
    /// that takes a name.
    /// </summary>
    public void SI_SetEnumIndex(IntPtr handle, string feature, int value)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_SetEnumIndex), handle, feature, value);
            CheckError(SI_SetEnumIndexNative(handle, feature, value));
        }
    }

    public void SI_SetString(IntPtr handle, string feature, string value)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_SetString), handle, feature, value);
            CheckError(SI_SetStringNative(handle, feature, value));
        }
    }

    public void SI_Command(IntPtr handle, string feature)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_Command), handle, feature);
            CheckError(SI_CommandNative(handle, feature));
        }
    }

    /// <summary>
    /// Called by the constructor with LicenseFilePath; when extended logging is on, the path is
    /// logged before loading, so it appears even when loading fails.
    /// </summary>
    public void SI_Load(string licensePath)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_Load), licensePath);
            CheckError(SI_LoadNative(licensePath));
        }
    }

    /// <summary>
    /// Called by ClearInstance, which swallows its errors; a direct call throws on a non-zero code
    /// and leaves _instance in place.
    /// </summary>
    public void SI_Unload()
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_Unload));
            CheckError(SI_UnloadNative());
        }
    }

    /// <summary>
    /// Returns the handle only after a zero code; the per-device wrappers take this handle, and
    /// SI_Close releases it.
    /// </summary>
    public IntPtr SI_Open(int deviceIndex)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_Open), deviceIndex);
            CheckError(SI_OpenNative(deviceIndex, out var handle));
            return handle;
        }
    }

    public void SI_Close(IntPtr handle)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_Close), handle);
            CheckError(SI_CloseNative(handle));
        }
    }

    /// <summary>
    /// Pass a delegate that the caller keeps referenced until SI_UnregisterDataCallback, for the
    /// reason given on the native import.
    /// </summary>
    public void SI_RegisterDataCallback(IntPtr handle, DataCallbackFunction function, IntPtr context)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_RegisterDataCallback), handle, function, context);
            CheckError(SI_RegisterDataCallbackNative(handle, function, context));
        }
    }

    public void SI_UnregisterDataCallback(IntPtr handle)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_UnregisterDataCallback), handle);
            CheckError(SI_UnregisterDataCallbackNative(handle));
        }
    }

    /// <summary>
    /// Returns the native buffer address; pair it with SI_DisposeBuffer on the same handle.
    /// </summary>
    public IntPtr SI_CreateBuffer(IntPtr handle, long bufferSize)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_CreateBuffer), handle, bufferSize);
            CheckError(SI_CreateBufferNative(handle, bufferSize, out var frameBuffer));
            return frameBuffer;
        }
    }

    public void SI_DisposeBuffer(IntPtr handle, IntPtr bufferAddress)
    {
        lock (NativeApiLock)
        {
            LogNativeCallForDebug(nameof(SI_DisposeBuffer), handle, bufferAddress);
            CheckError(SI_DisposeBufferNative(handle, bufferAddress));
        }
    }

    /// <summary>
    /// Unlike the locked wrappers, this method writes no debug log and runs only the thread check;
    /// CheckError turns any non-zero code, whatever its cause, into a CodedException.
    /// </summary>
    public void SI_Wait(IntPtr handle, IntPtr bufferAddress, ref long frameSize, ref long frameNumber, long timeout)
    {
        // NativeApiLock is not taken here, so other commands are not blocked
        // while waiting for a frame.
        CheckThread(nameof(SI_Wait));
        CheckError(SI_WaitNative(handle, bufferAddress, ref frameSize, ref frameNumber, timeout));
    }

    /// <summary>
    /// SI_Wait variant that returns the raw return code without treating any
    /// code as a fault.
    /// </summary>
    public int SI_WaitRaw(IntPtr handle, IntPtr bufferAddress, ref long frameSize, ref long frameNumber, long timeout)
    {
        // Not taking NativeApiLock for the same reason as SI_Wait.
        CheckThread(nameof(SI_WaitRaw));
        // The caller can inspect the code and pass it to ThrowIfError to get the same exception
        // that SI_Wait would have thrown.
        return SI_WaitNative(handle, bufferAddress, ref frameSize, ref frameNumber, timeout);
    }

    /// <summary>
    /// Throws a <see cref="CodedException"/> with the native error message if
    /// the given error code is non-zero.
    /// </summary>
    public void ThrowIfError(int errorCode) => CheckError(errorCode);

    /// <summary>Returns the native error message for an error code.</summary>
    public static string ErrorString(int errorCode) =>
        Marshal.PtrToStringUni(SI_GetErrorStringNative(errorCode)) ?? $"Unknown error {errorCode}";

    #endregion Public API
}
