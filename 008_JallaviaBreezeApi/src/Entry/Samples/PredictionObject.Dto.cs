/*
 * Supplies System.Text.Json metadata and fast write paths for several types: two structs of three
 * ushort fields each, an array of header objects, and a bad-pixel record. Each public property
 * fetches its JsonTypeInfo once through Options.GetTypeInfo and keeps it in a backing field. When
 * no runtime converter applies, the matching Create_ method builds that info. Object infos get a
 * parameterless creator, a field initializer that fixes field order, and a SerializeHandler. The
 * array handler passes each element to the per-header handler, which passes the bad-pixel map on
 * to a list handler, and every info built here names this context as its originating resolver.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Jallavia.Breeze.Api.Entry.Samples;

public partial class PredictionObjectJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// The JsonTypeInfo metadata for type <see cref="global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t"/>.
    /// </summary>
    public JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t> Hyspexdate_t
    {
        // The first read asks the options for the metadata, which can lead into
        // Create_Hyspexdate_t, and stores the result. Later reads return the stored instance
        // without another lookup. The cast relies on the options handing back the typed
        // JsonTypeInfo for exactly this type.
        get => _Hyspexdate_t ?? (_Hyspexdate_t = (JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t>)Options.GetTypeInfo(typeof(Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t)));
    }

    /// <summary>
    /// Builds the metadata for the date struct, either from a runtime converter or from the field
    /// description assembled below. In both cases the result is tied to this context before it is
    /// returned.
    /// </summary>
    private JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t> Create_Hyspexdate_t(JsonSerializerOptions options)
    {
        // If the options carry a converter for this type, the helper returns an info wrapping that
        // converter. The field-based description in this block is then skipped entirely.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t>(options, out JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t> jsonTypeInfo))
        {
            // Describes the struct as a JSON object: created through its parameterless
            // constructor, filled field by field through Hyspexdate_tPropInit, and written by
            // Hyspexdate_tSerializeHandler. The initializer lambda captures options, so the fields
            // are described against the same options as the object.
            JsonObjectInfoValues<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t> objectInfo = new JsonObjectInfoValues<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t>()
            {
                ObjectCreator = static () => new Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => Hyspexdate_tPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = Hyspexdate_tSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t>(options, objectInfo);
            // Null leaves number handling to whatever the options specify instead of fixing a mode
            // for this type alone.
            jsonTypeInfo.NumberHandling = null;
        }

        // This runs on both branches, so an info produced by a runtime converter is also marked as
        // coming from this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns the field descriptors in the order Year, Month, Day. The array length of three must
    /// match the number of slots filled below, or a trailing slot stays null. Each call builds a
    /// fresh array and fresh descriptors; nothing is cached here.
    /// </summary>
    private static JsonPropertyInfo[] Hyspexdate_tPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

        // IsProperty false marks Year as a public field, which is why the attribute lookup uses
        // GetField and not GetProperty. With JsonPropertyName null, the JSON key is the field name
        // after any naming policy in the options.
        var info0 = new JsonPropertyInfoValues<ushort>()
        {
            IsProperty = false,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t),
            Converter = null,
            Getter = static obj => ((global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t)obj).Year,
            Setter = static (obj, value) => global::System.Runtime.CompilerServices.Unsafe.Unbox<global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t>(obj).Year = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Year",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t).GetField("Year", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
        };

        // The setter reaches the struct through Unsafe.Unbox, which gives a reference into the
        // boxed value being filled, so the assignment stays in that box. Assigning through a plain
        // cast would only change a copy.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info0);

        // Month follows the same field and unbox pattern as Year and lands at index 1, so it comes
        // after Year in the metadata order.
        var info1 = new JsonPropertyInfoValues<ushort>()
        {
            IsProperty = false,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t),
            Converter = null,
            Getter = static obj => ((global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t)obj).Month,
            Setter = static (obj, value) => global::System.Runtime.CompilerServices.Unsafe.Unbox<global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t>(obj).Month = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Month",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t).GetField("Month", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info1);

        // Day fills the last of the three slots, index 2, completing the array sized above.
        var info2 = new JsonPropertyInfoValues<ushort>()
        {
            IsProperty = false,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t),
            Converter = null,
            Getter = static obj => ((global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t)obj).Day,
            Setter = static (obj, value) => global::System.Runtime.CompilerServices.Unsafe.Unbox<global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t>(obj).Day = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Day",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t).GetField("Day", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info2);

        return properties;
    }

    /// <summary>
    /// When this handler writes a date value, the output is the empty object {} whatever Year,
    /// Month and Day hold. The field descriptors above still describe all three fields for the
    /// other paths that use the metadata.
    /// </summary>
    private void Hyspexdate_tSerializeHandler(Utf8JsonWriter writer, global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspexdate_t value)
    {
        writer.WriteStartObject();
        // Ignored, left empty.
        writer.WriteEndObject();
    }

    /// <summary>
    /// The JsonTypeInfo metadata for type <see cref="global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t"/>.
    /// </summary>
    public JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t> Hyspextime_t
    {
        // Same cached lookup as the date property, here for the time struct.
        get => _Hyspextime_t ?? (_Hyspextime_t = (JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t>)Options.GetTypeInfo(typeof(Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t)));
    }

    /// <summary>
    /// Mirrors Create_Hyspexdate_t step for step. Only the target type, its field initializer and
    /// its write handler differ.
    /// </summary>
    private JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t> Create_Hyspextime_t(JsonSerializerOptions options)
    {
        // A runtime converter for the time struct in the options takes precedence over the field
        // description below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t>(options, out JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t> jsonTypeInfo))
        {
            JsonObjectInfoValues<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t> objectInfo = new JsonObjectInfoValues<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t>()
            {
                ObjectCreator = static () => new Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => Hyspextime_tPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = Hyspextime_tSerializeHandler
            };

            // The object info combines the options with the creator, field initializer and write
            // handler listed just above.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Lists Hour, Minute and Second in that order, each a public ushort field, so each holds 0 to
    /// 65535. A JSON number outside that range, or one with a fraction, cannot be read into these
    /// fields.
    /// </summary>
    private static JsonPropertyInfo[] Hyspextime_tPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

        // Hour occupies index 0. Its setter also goes through Unsafe.Unbox, so a value read from
        // JSON is stored in the boxed struct and not in a discarded copy.
        var info0 = new JsonPropertyInfoValues<ushort>()
        {
            IsProperty = false,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t),
            Converter = null,
            Getter = static obj => ((global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t)obj).Hour,
            Setter = static (obj, value) => global::System.Runtime.CompilerServices.Unsafe.Unbox<global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t>(obj).Hour = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Hour",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t).GetField("Hour", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
        };

        // Storing into the array fixes Hour as the first field in the metadata order.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info0);

        var info1 = new JsonPropertyInfoValues<ushort>()
        {
            IsProperty = false,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t),
            Converter = null,
            Getter = static obj => ((global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t)obj).Minute,
            Setter = static (obj, value) => global::System.Runtime.CompilerServices.Unsafe.Unbox<global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t>(obj).Minute = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Minute",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t).GetField("Minute", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info1);

        var info2 = new JsonPropertyInfoValues<ushort>()
        {
            IsProperty = false,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t),
            Converter = null,
            Getter = static obj => ((global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t)obj).Second,
            Setter = static (obj, value) => global::System.Runtime.CompilerServices.Unsafe.Unbox<global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t>(obj).Second = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Second",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t).GetField("Second", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info2);

        return properties;
    }

    /// <summary>
    /// As with the date handler, any time value written here becomes {}, whatever its Hour, Minute
    /// and Second hold.
    /// </summary>
    private void Hyspextime_tSerializeHandler(Utf8JsonWriter writer, global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader.Hyspextime_t value)
    {
        writer.WriteStartObject();
        // Ignored, left empty.
        writer.WriteEndObject();
    }



    /// <summary>
    /// The JsonTypeInfo metadata for type <see cref="global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader[]"/>.
    /// </summary>
    public JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader[]> ZalneTiaHeaderArray
    {
        // Cached the same way as the struct infos, but for an array whose elements are header
        // objects.
        get => _ZalneTiaHeaderArray ?? (_ZalneTiaHeaderArray = (JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader[]>)Options.GetTypeInfo(typeof(Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader[])));
    }

    /// <summary>
    /// Builds array metadata, unless the options supply a runtime converter for the array type
    /// itself.
    /// </summary>
    private JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader[]> Create_ZalneTiaHeaderArray(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader[]>(options, out JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader[]> jsonTypeInfo))
        {
            // ObjectCreator is null because the array is not created through a parameterless
            // creator. Writing goes through ZalneTiaHeaderArraySerializeHandler.
            JsonCollectionInfoValues<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader[]> collectionInfo = new JsonCollectionInfoValues<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader[]>
            {
                ObjectCreator = null,
                SerializeHandler = ZalneTiaHeaderArraySerializeHandler
            };

            // The generic argument is the element type, ZalneTiaHeader, not the array type.
            jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader>(options, collectionInfo);
            // As with the struct infos, number handling for the array falls back to the options.
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// A null array is written as JSON null and an empty one as []. Otherwise the elements are
    /// written in index order. For example, a two-element array whose second entry is null produces
    /// [ {"…": …}, null ], where the first object holds only the bad-pixel map key.
    /// </summary>
    private void ZalneTiaHeaderArraySerializeHandler(Utf8JsonWriter writer, global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader[] value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();

        // Each element goes through the per-header handler, which writes null for a null entry.
        // Null slots therefore keep their positions in the output and the array length is
        // preserved.
        for (int i = 0; i < value.Length; i++)
        {
            ZalneTiaHeaderSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Writes a single header as an object, or as JSON null when there is no header. The array
    /// handler calls it once per element, and it can also serve a lone header.
    /// </summary>
    private void ZalneTiaHeaderSerializeHandler(Utf8JsonWriter writer, global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader value)
    {
        // A null header becomes JSON null instead of an empty object, so a reader can tell a
        // missing header apart from a header with an empty map.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Only BadPixelMap is emitted. Any other member of ZalneTiaHeader is absent from the JSON,
        // so a header read back from this output carries nothing but its bad-pixel map.
        writer.WriteStartObject();

        // The key text comes from PropName_BadPixelMap. After WritePropertyName the writer expects
        // exactly one value, which ListBadPixelSerializeHandler must write for the object to stay
        // well formed.
        writer.WritePropertyName(PropName_BadPixelMap);
        ListBadPixelSerializeHandler(writer, value.BadPixelMap);

        writer.WriteEndObject();
    }



    /// <summary>
    /// The JsonTypeInfo metadata for type <see cref="global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper.BadPixel"/>.
    /// </summary>
    public JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper.BadPixel> BadPixel
    {
        // Cached lookup for the bad-pixel record, following the same pattern as the other type
        // properties.
        get => _BadPixel ?? (_BadPixel = (JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper.BadPixel>)Options.GetTypeInfo(typeof(Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper.BadPixel)));
    }

    /// <summary>
    /// Builds the bad-pixel metadata the same way as the struct infos: a runtime converter first,
    /// otherwise an object description.
    /// </summary>
    private JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper.BadPixel> Create_BadPixel(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper.BadPixel>(options, out JsonTypeInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper.BadPixel> jsonTypeInfo))
        {
            // The record is created through its parameterless constructor and filled through
            // BadPixelPropInit. Writing goes through BadPixelSerializeHandler, and the initializer
            // captures options just as the other object infos do.
            JsonObjectInfoValues<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper.BadPixel> objectInfo = new JsonObjectInfoValues<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper.BadPixel>()
            {
                ObjectCreator = static () => new Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper.BadPixel(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => BadPixelPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper.BadPixel).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = BadPixelSerializeHandler
            };

            // CreateObjectInfo joins the options and this description into the typed metadata that
            // the BadPixel property later returns.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper.BadPixel>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both branches, so a converter-based info for the record is also tied to this
        // context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
