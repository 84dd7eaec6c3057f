// Stand-in for the Sapera LT .NET classes (DALSA.SaperaLT.SapClassBasic): the acquisition device and
// its feature information, reading and writing the features of an emulated server.
namespace DALSA.SaperaLT.SapClassBasic;

public class SapAcqDevice(SapLocation location, bool readOnly) : IDisposable
{
    internal EmulatedServer Server { get; private set; }

    /// <summary>Feature change events; the emulated cameras raise none.</summary>
    public event EventHandler<SapAcqDeviceNotifyEventArgs> AcqDeviceNotify;

    public bool Create()
    {
        var server = EmulatedServer.Find(location.ServerName);
        if (server?.Features == null)
        {
            SapManagerBase.RaiseError($"No acquisition device on server '{location.ServerName}'");
            return false;
        }

        Server = server;
        return true;
    }

    public bool Destroy()
    {
        Server = null;
        return true;
    }

    public void Dispose() => Destroy();

    public int FeatureCount => Server?.Features.Count ?? 0;

    public string[] FeatureNames => Server?.Features.Keys.ToArray() ?? [];

    /// <summary>
    /// Always empty here, while a real device lists the names of the events it can signal.
    /// </summary>
    public string[] EventNames => [];

    public bool IsFeatureAvailable(string name) => Server?.Features.ContainsKey(name) == true;

    public bool GetFeatureInfo(string name, SapFeature feature)
    {
        if (!IsFeatureAvailable(name))
        {
            return false;
        }

        feature.Describe(Server, name);
        return true;
    }

    public bool GetFeatureValue(string name, out int value)
    {
        value = 0;
        if (!TryGet(name, out var raw) || raw is string)
        {
            return false;
        }

        value = Convert.ToInt32(raw);
        return true;
    }

    public bool GetFeatureValue(string name, out double value)
    {
        value = 0;
        if (!TryGet(name, out var raw) || raw is string)
        {
            return false;
        }

        value = Convert.ToDouble(raw);
        return true;
    }

    public bool GetFeatureValue(string name, out string value)
    {
        value = null;
        if (!TryGet(name, out var raw))
        {
            return false;
        }

        value = Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    public bool SetFeatureValue(string name, double value) => !readOnly && Server?.Set(name, value) == true;

    public bool SetFeatureValue(string name, string value) => !readOnly && Server?.Set(name, value) == true;

    private bool TryGet(string name, out object value)
    {
        value = null;
        if (Server == null)
        {
            return false;
        }

        lock (Server.Lock)
        {
            return Server.Features.TryGetValue(name, out value);
        }
    }
}

public class SapAcqDeviceNotifyEventArgs(int eventIndex, int featureIndex) : EventArgs
{
    public int EventIndex { get; } = eventIndex;

    public int FeatureIndex { get; } = featureIndex;
}

/// <summary>Information about one feature, filled by SapAcqDevice.GetFeatureInfo.</summary>
public class SapFeature(SapLocation location) : IDisposable
{
    private EmulatedServer _server;
    private string _name;

    public bool Create() => true;

    public bool Destroy()
    {
        _server = null;
        return true;
    }

    public void Dispose() => Destroy();

    internal void Describe(EmulatedServer server, string name)
    {
        _server = server;
        _name = name;
    }

    public bool GetEnumTextFromValue(int value, out string text)
    {
        text = _server?.EnumText(_name, value);
        return text != null;
    }

    public bool GetValueMin(out double min)
    {
        min = _server?.Range(_name).Min ?? 0;
        return _server != null;
    }

    public bool GetValueMax(out double max)
    {
        max = _server?.Range(_name).Max ?? 0;
        return _server != null;
    }
}
