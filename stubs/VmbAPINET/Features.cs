// Stand-in for the Allied Vision Vimba .NET API (AVT.VmbAPINET): typed features by name. Reading or
// writing a feature through the accessor of another type throws, as does a value out of range.
namespace AVT.VmbAPINET;

public class FeatureCollection
{
    private readonly Dictionary<string, Feature> _features = new();

    internal void Add(Feature feature) => _features[feature.Name] = feature;

    public Feature this[string name] =>
        _features.TryGetValue(name, out var f) ? f : throw new InvalidOperationException($"The camera has no feature '{name}'.");

    public bool ContainsName(string name) => _features.ContainsKey(name);
}

public class Feature
{
    private Func<double> _getFloat;
    private Action<double> _setFloat;
    private Func<double> _floatMin, _floatMax;
    private Func<long> _getInt;
    private Action<long> _setInt;
    private Func<long> _intMin, _intMax;
    private Func<string> _getString;
    private Func<string> _getEnum;
    private Action<string> _setEnum;
    private string[] _entries;
    private Action _command;

    private Feature(string name) => Name = name;

    internal string Name { get; }

    internal static Feature Float(string name, Func<double> get, Action<double> set, Func<double> min, Func<double> max) =>
        new(name) { _getFloat = get, _setFloat = set, _floatMin = min, _floatMax = max };

    internal static Feature Int(string name, Func<long> get, Action<long> set, Func<long> min, Func<long> max) =>
        new(name) { _getInt = get, _setInt = set, _intMin = min, _intMax = max };

    internal static Feature String(string name, Func<string> get) => new(name) { _getString = get };

    internal static Feature Enum(string name, Func<string> get, Action<string> set, params string[] entries) =>
        new(name) { _getEnum = get, _setEnum = set, _entries = entries };

    internal static Feature Command(string name, Action command) => new(name) { _command = command };

    public double FloatValue
    {
        get => (_getFloat ?? throw WrongType())();
        set
        {
            if (_getFloat == null) throw WrongType();
            if (_setFloat == null) throw ReadOnly();
            if (value < _floatMin() || value > _floatMax()) throw OutOfRange(value);
            _setFloat(value);
        }
    }

    public long IntValue
    {
        get => (_getInt ?? throw WrongType())();
        set
        {
            if (_getInt == null) throw WrongType();
            if (_setInt == null) throw ReadOnly();
            if (value < _intMin() || value > _intMax()) throw OutOfRange(value);
            _setInt(value);
        }
    }

    public string StringValue => (_getString ?? throw WrongType())();

    public string EnumValue
    {
        get => (_getEnum ?? throw WrongType())();
        set
        {
            if (_getEnum == null) throw WrongType();
            if (!_entries.Contains(value)) throw OutOfRange(value);
            _setEnum(value);
        }
    }

    /// <summary>Commands of the emulated camera complete at once.</summary>
    public void RunCommand() => (_command ?? throw WrongType())();

    public bool IsCommandDone() => _command != null ? true : throw WrongType();

    /// <summary>
    /// This stub throws InvalidOperationException or ArgumentOutOfRangeException, including for an
    /// unknown feature name in the collection's indexer; the Vimba .NET API instead throws its own
    /// VimbaException, which carries the error's return code.
    /// </summary>
    private InvalidOperationException WrongType() => new($"Wrong feature type for this access function ({Name}).");

    private InvalidOperationException ReadOnly() => new($"Feature {Name} is read-only.");

    private ArgumentOutOfRangeException OutOfRange(object value) => new(Name, value, $"The value is not valid for {Name}.");
}
