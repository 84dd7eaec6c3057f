// Stand-in for the Sapera LT .NET classes (DALSA.SaperaLT.SapClassBasic): the server manager, server
// locations and their event arguments, over the emulated servers of EmulatedServer.
namespace DALSA.SaperaLT.SapClassBasic;

public class SapManagerBase
{
    public enum StatusMode
    {
        Popup,
        Log,
        Debug
    }

    public static StatusMode DisplayStatusMode { get; set; }

    public static event EventHandler<SapErrorEventArgs> Error;

    public static event EventHandler<SapServerNotifyEventArgs> ServerNotify;

    public static int GetServerCount() => EmulatedServer.All.Length;

    public static string GetServerName(int serverIndex) =>
        serverIndex >= 0 && serverIndex < EmulatedServer.All.Length ? EmulatedServer.All[serverIndex].Name : "";

    public static int GetResourceCount(int serverIndex, SapManager.ResourceType resourceType) =>
        serverIndex >= 0 && serverIndex < EmulatedServer.All.Length && EmulatedServer.All[serverIndex].Features != null
            ? 1
            : 0;

    /// <summary>Reports an error of a Sapera call to the Error subscribers.</summary>
    internal static void RaiseError(string message)
    {
        Error?.Invoke(null, new SapErrorEventArgs(-1, message));
    }
}

public class SapManager : SapManagerBase
{
    [Flags]
    public enum EventType
    {
        None = 0,
        ServerNew = 1,
        ServerDisconnected = 2,
        ServerConnected = 4
    }

    public enum ResourceType
    {
        AcqDevice
    }

    /// <summary>Server events to report; the emulated servers never connect or disconnect.</summary>
    public static EventType ServerEventType { get; set; }
}

public class SapErrorEventArgs(int code, string message) : EventArgs
{
    public int Code { get; } = code;

    public string Message { get; } = message;
}

public class SapServerNotifyEventArgs(int serverIndex, SapManager.EventType eventType) : EventArgs
{
    public int ServerIndex { get; } = serverIndex;

    public SapManager.EventType EventType { get; } = eventType;
}

public class SapLocation(string serverName)
{
    public string ServerName { get; } = serverName;
}
