namespace Jallavia.Hardware.Device;

using Newtonsoft.Json;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Device.Util.Time;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

/// <summary>
/// Represents a container for command arguments, supporting both JSON deserialization and
/// dictionary-based key-value pair input with type conversion and error handling.
/// </summary>
/// <remarks>CommandArgs provides utility methods for extracting, converting, and managing
/// command arguments in a type-safe manner. It is typically used in scenarios such as command-line tools, message
/// processing, or inter-process communication where arguments are passed as either a JSON string or a dictionary. The
/// class supports both strict and fallback value retrieval, making it suitable for scenarios where arguments may be
/// optional or come from untrusted sources. All value access methods perform conversion to the requested type and
/// handle missing or invalid values according to the method's documented behavior.</remarks>
// Helper class to handle CommandArgs logic cleanly
public class CommandArgs
{
    /// <summary>
    /// Values are the raw objects the source supplied. Add and the string-map constructor store
    /// strings. JSON input stores what Newtonsoft.Json produces: long, double, bool, string, null,
    /// or JObject/JArray for nested data. Every getter converts from these, mostly through ToString
    /// or Convert.ChangeType.
    /// </summary>
    private readonly Dictionary<string, object> _arguments;

    /// <summary>
    /// Gets the original JSON string used to deserialize the command arguments.
    /// </summary>
    public string JsonLine { get; }

    /// <summary>
    /// Initializes a new instance of the CommandArgs class from a JSON-formatted string representation.
    /// </summary>
    /// <remarks>Use this constructor to convert a JSON string containing parameter values into a CommandArgs
    /// object. This is useful for scenarios where arguments are provided as serialized JSON, such as command-line
    /// utilities or configuration files.</remarks>
    /// <param name="line">A JSON string that defines the initial command arguments. The string should represent a JSON object mapping
    /// parameter names to values. Cannot be null, empty, or consist only of white-space characters. The string
    /// must conform to JSON syntax.</param>
    /// <param name="connectedClient">The connected client object, or null if no client is currently connected.</param>
    /// <param name="onError">Optional error callback invoked when an operation fails.</param>
    /// <param name="progress">Optional progress manager for reporting operation progress.</param>
    /// <exception cref="ArgumentException">Thrown if the line parameter is null, empty, or consists only of white-space characters.</exception>
    /// <exception cref="FormatException">Thrown if the line parameter cannot be parsed as valid JSON.</exception>
    public CommandArgs(string line, object? connectedClient = null, Action<Exception>? onError = null,
        IBreezeProgress? progress = null)
    {
        JsonLine = line;
        ConnectedClient = connectedClient;
        OnError = onError;
        ProgressManager = progress;

        try
        {
            // Blank input is rejected here, and this ArgumentException is not caught below, so it
            // reaches the caller unchanged. The JSON literal null deserializes to null, which
            // leaves an empty argument set.
            if (string.IsNullOrWhiteSpace(line))
            {
                throw new ArgumentException("The provided JSON command string is null or empty.");
            }

            // Deserialize with line-specific error info
            _arguments = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonLine) 
                ?? new Dictionary<string, object>();
        }
        catch (JsonReaderException ex)
        {
            // Only reader (syntax) errors are rewrapped. The raw input and the parser message go
            // into the text, and the original exception is kept as InnerException.
            throw new FormatException(
                $"Failed to parse command arguments because the input is not valid JSON.\n" +
                $"Raw input received: \"{line}\"\n" +
                $"Parser Error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Initializes a new instance of the CommandArgs class using the specified dictionary of argument values.
    /// </summary>
    /// <param name="arguments">A dictionary containing the command arguments to use. If null, an empty dictionary is used.</param>
    /// <param name="progress">Optional progress manager for reporting operation progress.</param>
    public CommandArgs(Dictionary<string, object>? arguments = null, IBreezeProgress? progress = null)
    {
        // The caller's dictionary is kept by reference, so Add writes into it and later changes
        // made by the caller show up here. ConnectedClient and OnError stay null on this path.
        _arguments = arguments ?? new Dictionary<string, object>();
        ProgressManager = progress;
    }

    /// <summary>
    /// Initializes a new instance of the CommandArgs class using the specified dictionary of string arguments.
    /// </summary>
    /// <param name="arguments">A dictionary containing the command arguments to use. The keys represent argument names, and the values represent their corresponding
    /// argument values.</param>
    /// <param name="progress">Optional progress manager for reporting operation progress.</param>
    public CommandArgs(Dictionary<string, string> arguments, IBreezeProgress? progress = null) 
        : this(arguments.ToDictionary(kv => kv.Key, kv => (object)kv.Value), progress)
    {
    }

    /// <summary>
    /// Gets the object representing the currently connected client.
    /// </summary>
    public object? ConnectedClient { get; }
    /// <summary>
    /// Gets an optional error callback invoked when an operation fails.
    /// </summary>
    public Action<Exception>? OnError { get; }
    /// <summary>
    /// Gets the progress manager for reporting operation progress.
    /// </summary>
    public IBreezeProgress? ProgressManager { get; init; }

    /// <summary>
    /// Searches the specified object for the first property that matches criteria required by CommandAttribute,
    /// such as having a name and Value stored within the instance's arguments.
    /// The search excludes system properties like 'Id' and 'CameraId'.
    /// </summary>
    public PropertyInfo FindFirstProperty(object obj)
    {
        // A property qualifies only if its name is a key in the arguments. Id and CameraId are
        // excluded, so those keys never select the target property.
        return PropertyFinder.FindProperty(obj, property =>
            _arguments.ContainsKey(property.Name) &&
            !property.Name.Equals("Id", StringComparison.Ordinal) &&
            !property.Name.Equals("CameraId", StringComparison.Ordinal)
        );
    }

    /// <summary>
    /// Retrieves the value of a specified field or property from the given object.
    /// </summary>
    /// <remarks>This method first checks for arguments provided in the current context to obtain the property
    /// name and its corresponding value. If the name is not present, it searches the object for the first property
    /// that matches the specified value. Throws exceptions if the
    /// required property or value cannot be found, ensuring strict validation of argument values.
    /// </remarks>
    /// <param name="obj">The object from which to retrieve the property value. This parameter cannot be null.</param>
    /// <returns>A tuple containing the property information and its corresponding string value retrieved from the object.</returns>
    /// <exception cref="Exception">Thrown if the specified property does not exist on the object, or if no value is provided for the property.</exception>
    public (PropertyInfo, string) GetPropertyValue(object obj)
    {
        // First check if the name of the field is provided, it could be that the value is provided:
        var name = GetValueOrNull("Name");

        // The command name is provided, attempt to retrieve value corresponding to the value:
        if (name != null) return (GetProperty(obj, name), GetValueOrThrowException("Value"));

        // Since name is not provided, we are going to have to search for a property that match correct value in object:
        var firstProperty = FindFirstProperty(obj);

        // Return the property info and the corresponding value:
        return (firstProperty, GetValueOrThrowException(firstProperty.Name));
    }
    
    /// <summary>
    /// Exact, case-sensitive match on the property name. This is used when the arguments carry a
    /// "Name" key, whose value is then read from "Value". For example, {"Name":"Gain","Value":"3"}
    /// is used instead of {"Gain":"3"}.
    /// </summary>
    private static PropertyInfo GetProperty(object obj, string name)
    {
        return PropertyFinder.FindProperty(obj, property => property.Name.Equals(name, StringComparison.Ordinal), name);
    }

    /// <summary>
    /// Determines whether a value associated with the specified key is present and not null.
    /// </summary>
    /// <param name="key">The key whose associated value is to be checked. Cannot be null.</param>
    /// <returns>true if a value associated with the specified key exists and is not null; otherwise, false.</returns>
    public bool IsSet(string key)
    {
        // A key stored with a null value (JSON null) counts as not set, whereas Contains reports
        // it as present.
        return GetValueOrNull(key) != null;
    }

    /// <summary>
    /// Retrieves the value associated with the specified key from the collection.
    /// </summary>
    /// <remarks>If the key is not present in the collection, an empty string is returned by default. To
    /// distinguish between missing keys and keys with empty values, use GetValueOrNull or specify a fallback
    /// value.</remarks>
    /// <param name="key">The key whose associated value is to be retrieved. Cannot be null.</param>
    /// <returns>The value associated with the specified key. If the key does not exist, an empty string is returned.</returns>
    public string GetValue(string key)
    {
        // A missing key gives "". A key stored with null still returns null despite the
        // non-nullable return type.
        return GetValue(key, string.Empty)!;
    }

    /// <summary>
    /// Retrieves the value associated with the specified key, or null if the key is not present.
    /// </summary>
    /// <param name="key">The key whose associated value is to be retrieved. Cannot be null.</param>
    /// <returns>The value associated with the specified key if it exists; otherwise, null.</returns>
    public string? GetValueOrNull(string key)
    {
        // A missing key and a stored null both give null, so use Contains to tell them apart.
        return GetValue(key, (string?)null);
    }

    /// <summary>
    /// Attempts to retrieve the value associated with the specified key and return it as a string.
    /// </summary>
    /// <remarks>If the value is not already a string, its string representation is returned. The method does
    /// not throw an exception if the key is missing or the value is null.</remarks>
    /// <param name="key">The key whose associated value is to be retrieved. Cannot be null.</param>
    /// <param name="fallbackValue">The value to return if the key is not found.</param>
    /// <returns>The value associated with the specified key as a string, null if the stored value is null, or
    /// fallbackValue if the key is not present.</returns>
    public string? GetValue(string key, string? fallbackValue)
    {
        if (_arguments.TryGetValue(key, out var value))
        {
            if (value == null) return null;
            // No culture is passed, so a stored double is formatted with the current culture.
            // Nested JSON comes back as JSON text.
            return value.ToString();
        }

        return fallbackValue;
    }

    /// <summary>
    /// Retrieves the string value associated with the specified key from the current configuration or collection;
    /// otherwise throws an exception if not found.
    /// </summary>
    /// <param name="key">The key identifying the value to retrieve. Cannot be null.</param>
    /// <returns>The string value associated with the specified key.</returns>
    /// <exception cref="Exception">Thrown if a value with the specified key is not found.</exception>
    public string GetValueOrThrowException(string key)
    {
        if (_arguments.TryGetValue(key, out var value))
        {
            // Only an absent key throws. A key stored as null returns null.
            if (value == null) return null!;
            return value.ToString()!;
        }
        throw new Exception($"Could not find argument '{key}', please supply argument as such: '{key}=value'");
    }

    /// <summary>
    /// Retrieves the value for the specified key from the configuration and converts it to the specified type.
    /// Throws an exception if the key is missing or the value cannot be converted.
    /// </summary>
    /// <typeparam name="T">The type to which the value should be converted. This can be any type that supports conversion from a string
    /// using the current convert operator.</typeparam>
    /// <param name="key">The key whose associated value is to be retrieved and converted.</param>
    /// <returns>The value associated with the specified key, converted to type <typeparamref name="T"/>.</returns>
    /// <exception cref="Exception">Thrown if the specified key is not found or the value cannot be converted to the requested type.</exception>
    public T GetValueOrThrowException<T>(string key)
    {
        if (_arguments.TryGetValue(key, out var value))
        {
            var type = typeof(T);
            try
            {
                var source = value?.ToString();
                // Enum names are matched case-sensitively here, and numeric text is accepted too.
                // Other types convert from the raw stored object, not its text. A JSON 2.7
                // requested as int therefore rounds to 3, while GetValueInt would truncate it to
                // 2.
                if (type.IsEnum) return (T)Enum.Parse(type, source!);
                var cultureInfo = CultureInfo.InvariantCulture;
                return (T)Convert.ChangeType(value, type, cultureInfo);
            }
            catch
            {
                // Every conversion failure ends here, including overflow and a null value for a
                // value type. The original exception is not attached.
                throw new Exception($"The argument '{key}' was found but could not be converted to the specified type");
            }
        }
        throw new Exception($"Could not find argument '{key}', please supply argument as such: '{key}=value'");
    }

    /// <summary>
    /// Attempts to retrieve the value associated with the specified key from the collection and convert it to the
    /// requested type.
    /// </summary>
    /// <remarks>This method returns the default value for the specified type if the key does not exist or the
    /// value cannot be converted. No exception is thrown if the key is missing or the conversion fails.</remarks>
    /// <typeparam name="T">The type to which the value should be converted. This can be any type that supports conversion from a string
    /// using the current format provider.</typeparam>
    /// <param name="key">The key of the value to retrieve from the collection. Cannot be null.</param>
    /// <returns>The value associated with the specified key, converted to type T. If the key is not found or the value cannot
    /// be converted, returns the default value for type T.</returns>
    public T? GetValueOrDefault<T>(string key)
    {
        if (_arguments.TryGetValue(key, out var value))
        {
            var type = typeof(T);
            try
            {
                var source = value?.ToString();
                // Uses the same conversion rules as GetValueOrThrowException<T>. Any failure or a
                // missing key gives default(T), so for value types a real 0 or false cannot be
                // told apart from a failure.
                if (type.IsEnum) return (T)Enum.Parse(type, source!);
                var cultureInfo = CultureInfo.InvariantCulture;
                return (T)Convert.ChangeType(value, type, cultureInfo);
            }
            catch
            {
                return default;
            }
        }
        return default;
    }

    /// <summary>
    /// Retrieves the value associated with the specified key and converts it to a <see cref="Seconds"/> duration, using
    /// the provided time as a fallback if the key is not found.
    /// </summary>
    /// <param name="key">The key of the value to retrieve.</param>
    /// <param name="fallbackValue">The time value to use if the key is not found. The value is converted to seconds.</param>
    /// <returns>A <see cref="Seconds"/> representing the value for the specified key, or the fallback value if the key is not
    /// present.</returns>
    public Seconds GetSec(string key, Time fallbackValue)
    {
        return GetSec(key, (int)fallbackValue.Ms / 1000); // Convert to seconds.
    }

    /// <summary>
    /// Retrieves the value associated with the specified key, converting it to seconds. If the key is not found, the
    /// provided fallback value is used.
    /// </summary>
    /// <param name="key">The key of the value to retrieve.</param>
    /// <param name="fallbackValue">The value, in seconds, to use if the key is not found.</param>
    /// <returns>A Seconds instance representing the value for the specified key, or the fallback value if the key is not
    /// present.</returns>
    public Seconds GetSec(string key, int fallbackValue)
    {
        return new Seconds(GetValueInt(key, fallbackValue));
    }

    /// <summary>
    /// Retrieves the integer value associated with the specified key, or returns a fallback value if the key is not
    /// found.
    /// </summary>
    /// <remarks>This method attempts to parse the value as a number and truncates it to an integer. If the key
    /// does not exist, the fallback value is returned.</remarks>
    /// <param name="key">The key identifying the value to retrieve. Cannot be null or empty.</param>
    /// <param name="fallbackValue">The value to return if the key is not present.</param>
    /// <returns>The integer value associated with the specified key if found; otherwise, the specified fallback value.</returns>
    public int GetValueInt(string key, int fallbackValue)
    {
        // ?? binds tighter than ?:, so this reads (contains ?? false) ? parse : NaN. Text that does
        // not parse also gives the fallback. The number is
        // truncated toward zero, so "7,9" gives 7.
        var number = _arguments?.ContainsKey(key) ?? false ? ToNumber(GetValueOrDefault<string>(key)!) : double.NaN;
        return double.IsNaN(number) ? fallbackValue : (int)number;
    }

    /// <summary>
    /// Retrieves a short integer value associated with the specified key, or returns a fallback value if the key is not
    /// present.
    /// </summary>
    /// <param name="key">The key identifying the value to retrieve.</param>
    /// <param name="fallbackValue">The value to return if the key does not exist in the collection.</param>
    /// <returns>The short integer value associated with the specified key, or the fallback value if the key is not found.</returns>
    public short GetValueShort(string key, short fallbackValue)
    {
        // In an unchecked context, values outside the short range wrap, so 40000 becomes -25536.
        return (short)GetValueInt(key, fallbackValue);
    }

    /// <summary>
    /// Retrieves the floating-point value associated with the specified key, or returns a fallback value if the key is
    /// not present.
    /// </summary>
    /// <param name="key">The key identifying the value to retrieve. Cannot be null or empty.</param>
    /// <param name="fallbackValue">The value to return if the specified key does not exist in the internal arguments collection.</param>
    /// <returns>The floating-point value associated with the specified key, or the fallback value if the key is not found.</returns>
    public float GetValueFloat(string key, float fallbackValue = 0f)
    {
        // Uses the same key rule as GetValueInt. The number is narrowed to float without
        // truncation, and unparsable text yields NaN.
        return _arguments?.ContainsKey(key) ?? false ? (float)ToNumber(GetValueOrDefault<string>(key)!) : fallbackValue;
    }
    private static double ToNumber(string text)
    {
        // The comma is replaced before parsing, so "2,5" and "2.5" both give 2.5. Only
        // FormatException becomes NaN; other exceptions propagate.
        try
        {
            return double.Parse(
                text.Replace(",", "."), CultureInfo.InvariantCulture
            );
        }
        catch (FormatException)
        {
            return double.NaN;
        }
    }

    /// <summary>
    /// Determines whether the collection contains an element with the specified key.
    /// </summary>
    /// <param name="key">The key to locate in the collection. Cannot be null.</param>
    /// <returns>true if the collection contains an element with the specified key; otherwise, false.</returns>
    public bool Contains(string key)
    {
        // Returns true even when the stored value is null; see IsSet.
        return _arguments.ContainsKey(key);
    }

    /// <summary>
    /// Retrieves a Boolean value associated with the specified key.
    /// </summary>
    /// <param name="key">The key identifying the value to retrieve.</param>
    /// <param name="fallbackValue">The value to return if the key is not found.</param>
    /// <returns>The parsed Boolean value if the key is found; otherwise, <paramref name="fallbackValue"/>.</returns>
    public bool GetValueBool(string key, bool fallbackValue = false)
    {
        // The fallback applies only to a missing key. bool.Parse accepts "true" and "false" in any
        // letter case, and a JSON true arrives as "True". Text such as "1" or "yes" throws
        // FormatException.
        return !_arguments.ContainsKey(key) ? fallbackValue : bool.Parse(GetValueOrDefault<string>(key)!);
    }

    /// <summary>
    /// Retrieves the value associated with the specified key from the collection and converts it to the requested
    /// type, or returns the fallback value if the key is not found or conversion fails.
    /// </summary>
    /// <typeparam name="T">The type to which the value should be converted. Must be a type supported by string-to-type conversion.</typeparam>
    /// <param name="key">The key whose associated value is to be retrieved and converted.</param>
    /// <param name="fallbackValue">The value to return if the key is not found or the value cannot be converted to the requested type.</param>
    /// <returns>The value associated with the specified key, converted to type T, or the fallback value if the key does not
    /// exist or conversion is not possible.</returns>
    public T? GetValue<T>(string key, T fallbackValue)
    {
        if (_arguments.TryGetValue(key, out var value))
        {
            // Unlike GetValue(string, string?), a stored null yields the fallback here.
            if (value == null) return fallbackValue;
            try
            {
                var type = typeof(T);

                // Handle enums with flexible matching
                if (type.IsEnum)
                {
                    var stringValue = value.ToString()!;
                    // Enums match case-insensitively here, unlike the OrThrowException and
                    // OrDefault variants. Numeric text parses even when it names no defined
                    // member.
                    if (Enum.TryParse(type, stringValue, ignoreCase: true, out var enumResult))
                    {
                        return (T)enumResult;
                    }
                    return fallbackValue;
                }

                var cultureInfo = CultureInfo.InvariantCulture;
                return (T)Convert.ChangeType(value, type, cultureInfo);
            }
            catch
            {
                return fallbackValue;
            }
        }
        return fallbackValue;
    }

    /// <summary>
    /// Converts a semicolon-separated string value from the collection with the specified key into a list of values of
    /// type T.
    /// </summary>
    /// <typeparam name="T">The type into which each string value is converted.</typeparam>
    /// <param name="key">The key of the value to retrieve from the collection. Cannot be null.</param>
    /// <returns>A list of values of type T parsed from the semicolon-separated string associated with the specified key. If
    /// the key is not found or the value is empty, returns an empty list.</returns>
    public List<T> GetValueList<T>(string key)
    {
        if (_arguments.TryGetValue(key, out var value))
        {
            var source = value?.ToString() ?? "";
            if (string.IsNullOrEmpty(source)) return [];
            // Items are split on ';', trimmed, and converted with the invariant culture. A failing
            // item throws: "1;;2" as int fails on the empty middle item, while as string it gives
            // three items with "" in the middle.
            return new List<string>(source.Split(";")).Select(s => (T)Convert.ChangeType(s.Trim(), typeof(T), CultureInfo.InvariantCulture)).ToList();
        }
        return [];
    }

    /// <summary>
    /// Attempts to retrieve the value associated with the specified key and convert it to the requested type.
    /// </summary>
    /// <typeparam name="T">The type to which the value should be converted.</typeparam>
    /// <param name="key">The key whose associated value is to be retrieved and converted.</param>
    /// <param name="outputValue">When this method returns, contains the converted value if the key was found and the conversion succeeded;
    /// otherwise, the default value for type T.</param>
    /// <returns>true if the key was found and the value was successfully converted to type T; otherwise, false.</returns>
    public bool GetValue<T>(string key, out T outputValue)
    {
        // There is no enum or null handling here. A stored null gives true with null for a
        // reference type, and false for a value type.
        if (_arguments.TryGetValue(key, out var value))
        {
            try
            {
                var cultureInfo = CultureInfo.InvariantCulture;
                outputValue = (T)Convert.ChangeType(value, typeof(T), cultureInfo);
                return true;
            }
            catch
            {
                outputValue = default!;
                return false;
            }
        }
        outputValue = default!;
        return false;
    }

    /// <summary>
    /// Adds a key-value pair to the collection. The key must not already exist.
    /// </summary>
    /// <param name="key">The key to associate with the specified value. Keys must be unique within the collection.</param>
    /// <param name="value">The value to associate with the specified key.</param>
    public void Add(string key, string value)
    {
        // Throws ArgumentException if the key already exists. The value is stored as text, so
        // typed getters parse it later.
        _arguments.Add(key, value);
    }

    /// <summary>
    /// Returns a string that represents the current collection by concatenating the string representation of each
    /// element, separated by commas.
    /// </summary>
    /// <returns>A string containing the elements of the collection separated by commas.</returns>
    public override string ToString()
    {
        // Each pair formats as "[key, value]", giving for example "[Gain, 3],[Mode, Fast]".
        return string.Join(",", _arguments);
    }
}
