/*
 * Describes FloatFrame to System.Text.Json within PredictionObjectJsonContext in two forms that
 * have to stay in step. FloatFramePropInit returns one JsonPropertyInfo per member found on
 * FloatFrame and on the types RawFrame and Frame that it inherits from. Each entry carries a
 * getter, an optional setter and a lazy reflection lookup for attributes.
 * FloatFrameSerializeHandler writes a FloatFrame straight to a Utf8JsonWriter in that same member
 * order, passing nested values to the context's other handlers and type infos. FloatFrameArray
 * exposes cached type metadata for FloatFrame arrays.
 */
using System.Text.Json;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Breeze.Api.Entry.Measurements;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Jallavia.Breeze.Api.Entry.Samples;

public partial class PredictionObjectJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Builds the property list one entry at a time. Each entry is a JsonPropertyInfoValues record
    /// that JsonMetadataServices.CreatePropertyInfo binds to the given options. The array index of
    /// each entry is its position in the list.
    /// </summary>
    private static JsonPropertyInfo[] FloatFramePropInit(JsonSerializerOptions options)
    {
        // Fifteen slots: three members declared on FloatFrame (DataType, OrigArray, OrigLine), six
        // on RawFrame and six on Frame. Indices 0 to 14 are each filled exactly once below, so
        // adding a member means enlarging this array and renumbering everything after it.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[15];
        // DataType as declared on FloatFrame, marked virtual. A second DataType entry declared on
        // Frame sits at index 9. A null Setter gives metadata-driven reading no way to assign it.
        // A null Converter leaves the DataSize converter to be resolved from the options. Null
        // IgnoreCondition and NumberHandling defer to the options-wide settings.
        JsonPropertyInfoValues<DataSize> info0 = new JsonPropertyInfoValues<DataSize>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = true,
            DeclaringType = typeof(FloatFrame),
            Converter = null,
            Getter = static obj => ((FloatFrame)obj).DataType,
            Setter = null,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "DataType",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(FloatFrame).GetProperty("DataType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(DataSize), global::System.Array.Empty<global::System.Type>(), null),
        };

        // The generic argument of CreatePropertyInfo must match the type that the getter returns,
        // here DataSize.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<DataSize>(options, info0);
        JsonPropertyInfoValues<global::System.Array> info1 = new JsonPropertyInfoValues<global::System.Array>()
        {
            // OrigArray, typed as the non-generic System.Array and marked virtual. It appears
            // again at index 6 with RawFrame as its declaring type.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = true,
            DeclaringType = typeof(FloatFrame),
            Converter = null,
            Getter = static obj => ((FloatFrame)obj).OrigArray,
            Setter = null,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "OrigArray",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(FloatFrame).GetProperty("OrigArray", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Array), global::System.Array.Empty<global::System.Type>(), null),
        };

        // The attribute lookup above asks GetProperty for the exact return type System.Array and
        // an empty index-parameter list, so it can only match a non-indexer property of that type.
        properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Array>(options, info1);
        // OrigLine is a field, not a property: IsProperty and IsVirtual are false, and its
        // attribute lookup uses GetField. The serialize handler below writes no OrigLine value.
        JsonPropertyInfoValues<float[]> info2 = new JsonPropertyInfoValues<float[]>()
        {
            IsProperty = false,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(FloatFrame),
            Converter = null,
            Getter = static obj => ((FloatFrame)obj).OrigLine,
            Setter = null,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "OrigLine",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(FloatFrame).GetField("OrigLine", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
        };

        // Stores the float[] field entry in slot 2.
        properties[2] = JsonMetadataServices.CreatePropertyInfo<float[]>(options, info2);
        // PixelLine comes from RawFrame. The getter casts to RawFrame, which works for a
        // FloatFrame instance because FloatFrame derives from it. This entry is one of only three
        // (with MultiCameraImageWidth and ReuseQueue) that have a setter delegate.
        JsonPropertyInfoValues<PixelLineWithTimestamp> info3 = new JsonPropertyInfoValues<PixelLineWithTimestamp>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RawFrame),
            Converter = null,
            Getter = static obj => ((RawFrame)obj).PixelLine,
            Setter = static (obj, value) => ((RawFrame)obj).PixelLine = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "PixelLine",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(RawFrame).GetProperty("PixelLine", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(PixelLineWithTimestamp), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[3] = JsonMetadataServices.CreatePropertyInfo<PixelLineWithTimestamp>(options, info3);
        // UtcTicks is a read-only long on RawFrame and has no setter.
        JsonPropertyInfoValues<long> info4 = new JsonPropertyInfoValues<long>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RawFrame),
            Converter = null,
            Getter = static obj => ((RawFrame)obj).UtcTicks,
            Setter = null,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "UtcTicks",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(RawFrame).GetProperty("UtcTicks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
        };

        // Slot 5 holds FrameNumber, which is also a read-only long.
        properties[4] = JsonMetadataServices.CreatePropertyInfo<long>(options, info4);
        JsonPropertyInfoValues<long> info5 = new JsonPropertyInfoValues<long>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RawFrame),
            Converter = null,
            Getter = static obj => ((RawFrame)obj).FrameNumber,
            Setter = null,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "FrameNumber",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(RawFrame).GetProperty("FrameNumber", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[5] = JsonMetadataServices.CreatePropertyInfo<long>(options, info5);
        // OrigArray again, this time with RawFrame as the declaring type. Both OrigArray entries
        // are marked virtual, and the handler below writes the name only once.
        JsonPropertyInfoValues<global::System.Array> info6 = new JsonPropertyInfoValues<global::System.Array>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = true,
            DeclaringType = typeof(RawFrame),
            Converter = null,
            Getter = static obj => ((RawFrame)obj).OrigArray,
            Setter = null,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "OrigArray",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(RawFrame).GetProperty("OrigArray", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Array), global::System.Array.Empty<global::System.Type>(), null),
        };

        // Slot 6 holds the RawFrame-declared OrigArray. The FloatFrame-declared one stays in slot
        // 1.
        properties[6] = JsonMetadataServices.CreatePropertyInfo<global::System.Array>(options, info6);
        // MultiCameraImageWidth is an int on RawFrame that can be both read and assigned.
        JsonPropertyInfoValues<int> info7 = new JsonPropertyInfoValues<int>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RawFrame),
            Converter = null,
            Getter = static obj => ((RawFrame)obj).MultiCameraImageWidth,
            Setter = static (obj, value) => ((RawFrame)obj).MultiCameraImageWidth = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "MultiCameraImageWidth",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(RawFrame).GetProperty("MultiCameraImageWidth", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[7] = JsonMetadataServices.CreatePropertyInfo<int>(options, info7);
        // ReuseQueue holds an RtConcurrentQueue of RawFrame and has a setter. Its converter is
        // resolved from the options, like every entry here, because Converter is null.
        JsonPropertyInfoValues<Api.RealTime.Frames.RtConcurrentQueue<RawFrame>> info8 = new JsonPropertyInfoValues<Api.RealTime.Frames.RtConcurrentQueue<RawFrame>>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RawFrame),
            Converter = null,
            Getter = static obj => ((RawFrame)obj).ReuseQueue,
            Setter = static (obj, value) => ((RawFrame)obj).ReuseQueue = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "ReuseQueue",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(RawFrame).GetProperty("ReuseQueue", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Api.RealTime.Frames.RtConcurrentQueue<RawFrame>), global::System.Array.Empty<global::System.Type>(), null),
        };

        // Slot 8 completes the six RawFrame members.
        properties[8] = JsonMetadataServices.CreatePropertyInfo<Api.RealTime.Frames.RtConcurrentQueue<RawFrame>>(options, info8);
        // DataType as declared on Frame. It shares its JSON name with slot 0, and both entries are
        // marked virtual.
        JsonPropertyInfoValues<DataSize> info9 = new JsonPropertyInfoValues<DataSize>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = true,
            DeclaringType = typeof(Frame),
            Converter = null,
            Getter = static obj => ((Frame)obj).DataType,
            Setter = null,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "DataType",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Frame).GetProperty("DataType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(DataSize), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[9] = JsonMetadataServices.CreatePropertyInfo<DataSize>(options, info9);
        // Rows is typed BandCount and Columns (next entry) is typed LineWidth. They are wrapper
        // types, so each one is converted through its own metadata rather than as a plain number.
        JsonPropertyInfoValues<Api.Util.Type.BandCount> info10 = new JsonPropertyInfoValues<Api.Util.Type.BandCount>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Frame),
            Converter = null,
            Getter = static obj => ((Frame)obj).Rows,
            Setter = null,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "Rows",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Frame).GetProperty("Rows", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Api.Util.Type.BandCount), global::System.Array.Empty<global::System.Type>(), null),
        };

        // Slot 11 holds Columns, the LineWidth entry.
        properties[10] = JsonMetadataServices.CreatePropertyInfo<Api.Util.Type.BandCount>(options, info10);
        JsonPropertyInfoValues<Api.Util.Type.LineWidth> info11 = new JsonPropertyInfoValues<Api.Util.Type.LineWidth>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Frame),
            Converter = null,
            Getter = static obj => ((Frame)obj).Columns,
            Setter = null,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "Columns",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Frame).GetProperty("Columns", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Api.Util.Type.LineWidth), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[11] = JsonMetadataServices.CreatePropertyInfo<Api.Util.Type.LineWidth>(options, info11);
        // FrameSize is a read-only int on Frame.
        JsonPropertyInfoValues<int> info12 = new JsonPropertyInfoValues<int>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Frame),
            Converter = null,
            Getter = static obj => ((Frame)obj).FrameSize,
            Setter = null,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "FrameSize",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Frame).GetProperty("FrameSize", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[12] = JsonMetadataServices.CreatePropertyInfo<int>(options, info12);
        // BandNames is a read-only member of type BandNames declared on Frame.
        JsonPropertyInfoValues<Api.Util.Type.BandNames> info13 = new JsonPropertyInfoValues<Api.Util.Type.BandNames>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Frame),
            Converter = null,
            Getter = static obj => ((Frame)obj).BandNames,
            Setter = null,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "BandNames",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Frame).GetProperty("BandNames", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Api.Util.Type.BandNames), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[13] = JsonMetadataServices.CreatePropertyInfo<Api.Util.Type.BandNames>(options, info13);
        // RgbBands is the last Frame member and is read-only.
        JsonPropertyInfoValues<Api.Util.Type.RgbBands> info14 = new JsonPropertyInfoValues<Api.Util.Type.RgbBands>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Frame),
            Converter = null,
            Getter = static obj => ((Frame)obj).RgbBands,
            Setter = null,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "RgbBands",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Frame).GetProperty("RgbBands", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Api.Util.Type.RgbBands), global::System.Array.Empty<global::System.Type>(), null),
        };

        // Slot 14 is the final index; the array is now fully populated.
        properties[14] = JsonMetadataServices.CreatePropertyInfo<Api.Util.Type.RgbBands>(options, info14);
        // The caller receives the entries in declaration order: FloatFrame's members first, then
        // RawFrame's, then Frame's.
        return properties;
    }

    /// <summary>
    /// Writes one FloatFrame as a JSON object with twelve properties. The names and their order
    /// follow the metadata list above, with each repeated name written once and OrigLine left out.
    /// </summary>
    private void FloatFrameSerializeHandler(Utf8JsonWriter writer, FloatFrame value)
    {
        // A null frame becomes a JSON null, and no object is opened.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Every WritePropertyName below must be followed by exactly one value before the next name
        // or the closing brace. Otherwise Utf8JsonWriter, with its default validation, throws.
        writer.WriteStartObject();
        writer.WritePropertyName(PropName_DataType);
        // The third argument is the context member named DataSize, which supplies the metadata for
        // the DataSize value, not the type itself. OrigArray is handled the same way through the
        // member named Array.
        JsonSerializer.Serialize<DataSize>(writer, value.DataType, DataSize);
        writer.WritePropertyName(PropName_OrigArray);
        // OrigArray is serialized through the metadata for System.Array, its declared type.
        JsonSerializer.Serialize<global::System.Array>(writer, value.OrigArray, Array);
        writer.WritePropertyName(PropName_PixelLine);
        // PixelLine is handed to its own handler, which writes the nested value after the name
        // that was just written.
        PixelLineWithTimestampSerializeHandler(writer, value.PixelLine);
        // UtcTicks, FrameNumber and MultiCameraImageWidth are written with WriteNumber, which
        // emits a JSON number straight away. No converter or NumberHandling setting is consulted
        // for these three.
        writer.WriteNumber(PropName_UtcTicks, value.UtcTicks);
        writer.WriteNumber(PropName_FrameNumber, value.FrameNumber);
        writer.WriteNumber(PropName_MultiCameraImageWidth, value.MultiCameraImageWidth);
        writer.WritePropertyName(PropName_ReuseQueue);
        // The ReuseQueue contents are written through the queue's handler, so any frames it holds
        // become part of this object's output.
        RtConcurrentQueueRawFrameSerializeHandler(writer, value.ReuseQueue);
        writer.WritePropertyName(PropName_Rows);
        // Rows and Columns pass through their wrapper-type handlers, not WriteNumber.
        BandCountSerializeHandler(writer, value.Rows);
        writer.WritePropertyName(PropName_Columns);
        LineWidthSerializeHandler(writer, value.Columns);
        // FrameSize is a plain int, so it is written as a number directly like the three values
        // above.
        writer.WriteNumber(PropName_FrameSize, value.FrameSize);
        writer.WritePropertyName(PropName_BandNames);
        // BandNames and RgbBands are written last, matching slots 13 and 14 of the metadata list.
        BandNamesSerializeHandler(writer, value.BandNames);
        writer.WritePropertyName(PropName_RgbBands);
        RgbBandsSerializeHandler(writer, value.RgbBands);
        // Closes the object opened at the start of this method, balancing WriteStartObject.
        writer.WriteEndObject();
    }

    /// <summary>
    /// On the first read, this fetches the metadata for FloatFrame[] from Options and stores it in
    /// _FloatFrameArray, and later reads return the stored value. The cast assumes that GetTypeInfo
    /// returns the generic JsonTypeInfo for exactly that array type.
    /// </summary>
    public JsonTypeInfo<FloatFrame[]> FloatFrameArray =>
        _FloatFrameArray ??= (JsonTypeInfo<FloatFrame[]>)Options.GetTypeInfo(typeof(FloatFrame[]));
}
