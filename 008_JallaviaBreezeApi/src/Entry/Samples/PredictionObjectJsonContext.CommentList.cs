/*
 * Supplies System.Text.Json metadata and direct writers for a property list, a comment-list
 * wrapper, its nested comment entries and a further measurement type, as one part of a partial
 * JsonSerializerContext. Each public typed property caches the result of Options.GetTypeInfo. Each
 * Create_ method either takes a type info built for a runtime custom converter, or builds object
 * metadata from a creator, a property initializer and a serialize handler. In both cases it then
 * sets this context as the originating resolver. The serialize handlers write JSON straight to the
 * Utf8JsonWriter: lists as arrays, the wrapper as an object holding its list and size, and a
 * comment as an object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Xml;

namespace Jallavia.Breeze.Api.Entry.Samples;

public partial class PredictionObjectJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Writes each element through FactorSerializeHandler in enumeration order, so a list of two
    /// factors becomes a two-element JSON array whose items are whatever that handler emits.
    /// </summary>
    private void PropertyListSerializeHandler(System.Text.Json.Utf8JsonWriter writer, Factors.Property.PropertyList value)
    {
        // A null list is written as JSON null, not as an empty array, so readers can tell the two
        // apart.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (var element in value)
        {
            FactorSerializeHandler(writer, element);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// The ??= makes the first read resolve through Options and store the result in the field;
    /// later reads reuse it. The cast relies on Options returning the typed info for exactly this
    /// type.
    /// </summary>
    public JsonTypeInfo<Measurements.CommentList> Measurements_CommentList => _Measurements_CommentList ??= (JsonTypeInfo<Measurements.CommentList>)Options.GetTypeInfo(typeof(Measurements.CommentList));

    private JsonTypeInfo<Measurements.CommentList> Create_Measurements_CommentList(JsonSerializerOptions options)
    {
        // When a runtime custom converter applies, its type info is kept and none of the object
        // metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Measurements.CommentList>(options, out JsonTypeInfo<Measurements.CommentList> jsonTypeInfo))
        {
            // Instances are made with the parameterless constructor. The attribute-provider lookup
            // also accepts a non-public parameterless constructor.
            JsonObjectInfoValues<Measurements.CommentList> objectInfo = new JsonObjectInfoValues<Measurements.CommentList>
            {
                ObjectCreator = () => new Measurements.CommentList(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => Measurements_CommentListPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = () => typeof(Measurements.CommentList).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Array.Empty<Type>(), null),
                SerializeHandler = Measurements_CommentListSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Measurements.CommentList>(options, objectInfo);
            // Leaves number handling at its default at type level, so members get no special
            // number-from-string behaviour from here.
            jsonTypeInfo.NumberHandling = default;
        }

        // This runs on both branches, so converter-based infos also report this context as their
        // resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes two read-only members in a fixed order, List then Size. With Setter null, neither
    /// member is assigned through a setter when JSON is read.
    /// </summary>
    private static JsonPropertyInfo[] Measurements_CommentListPropInit(JsonSerializerOptions options)
    {
        // The array length must equal the number of infos stored into it. Adding a member means
        // growing this array and using the next index.
        var properties = new JsonPropertyInfo[2];

        var info0 = new JsonPropertyInfoValues<List<Measurements.CommentList.Comment>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Measurements.CommentList),
            Converter = null,
            Getter = static obj => ((Measurements.CommentList)obj).List,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "List",
            JsonPropertyName = null,
            AttributeProviderFactory = () => typeof(Measurements.CommentList).GetProperty("List", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(List<Measurements.CommentList.Comment>), System.Array.Empty<Type>(), null)
        };

        // The attribute provider finds the property by name and exact type, so renaming List or
        // changing its type makes that lookup return null.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<List<Measurements.CommentList.Comment>>(options, info0);

        var info1 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Measurements.CommentList),
            Converter = null,
            Getter = static obj => ((Measurements.CommentList)obj).Size,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Size",
            JsonPropertyName = null,
            AttributeProviderFactory = () => typeof(Measurements.CommentList).GetProperty("Size", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

        return properties;
    }

    /// <summary>
    /// Writes List before Size, using the property-name values held by the context. For an instance
    /// whose Size is 3, the object ends with the Size number 3 just before the closing brace.
    /// </summary>
    private void Measurements_CommentListSerializeHandler(System.Text.Json.Utf8JsonWriter writer, Measurements.CommentList value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_List);
        // The list value, null or not, is passed unchanged to the list handler, which writes the
        // value that follows the property name.
        List_Measurements_CommentSerializeHandler(writer, value.List);
        writer.WriteNumber(PropName_Size, value.Size);
        writer.WriteEndObject();
    }

    public JsonTypeInfo<Measurements.CommentList.Comment> Measurements_Comment => _Measurements_Comment ??= (JsonTypeInfo<Measurements.CommentList.Comment>)Options.GetTypeInfo(typeof(Measurements.CommentList.Comment));

    /// <summary>
    /// Comment has no parameterless creator, so reading JSON goes through the constructor that
    /// takes an XmlNode. The value bound to the first constructor parameter arrives as args[0] and
    /// is cast to XmlNode.
    /// </summary>
    private JsonTypeInfo<Measurements.CommentList.Comment> Create_Measurements_Comment(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Measurements.CommentList.Comment>(options, out JsonTypeInfo<Measurements.CommentList.Comment> jsonTypeInfo))
        {
            // ObjectCreator is null and the parameterized creator is set, which selects
            // constructor-based creation. The constructor lookup searches for exactly one XmlNode
            // parameter and includes non-public constructors.
            JsonObjectInfoValues<Measurements.CommentList.Comment> objectInfo = new JsonObjectInfoValues<Measurements.CommentList.Comment>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = args => new Measurements.CommentList.Comment((XmlNode)args[0]),
                PropertyMetadataInitializer = _ => Measurements_CommentPropInit(options),
                ConstructorParameterMetadataInitializer = Measurements_CommentCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(Measurements.CommentList.Comment).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(XmlNode) }, null),
                SerializeHandler = Measurements_CommentSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Measurements.CommentList.Comment>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes four string members, Text, Date, CreatedBy and SourceType. All are fields
    /// (IsProperty false), are read through static getters and have no setters. Their attribute
    /// providers look them up with GetField by name.
    /// </summary>
    private static JsonPropertyInfo[] Measurements_CommentPropInit(JsonSerializerOptions options)
    {
        // The length of four must match the indices 0 to 3 filled below.
        var properties = new JsonPropertyInfo[4];

        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = false,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Measurements.CommentList.Comment),
            Converter = null,
            Getter = static obj => ((Measurements.CommentList.Comment)obj).Text,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Text",
            JsonPropertyName = null,
            AttributeProviderFactory = () => typeof(Measurements.CommentList.Comment).GetField("Text", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

        var info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = false,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Measurements.CommentList.Comment),
            Converter = null,
            Getter = static obj => ((Measurements.CommentList.Comment)obj).Date,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Date",
            JsonPropertyName = null,
            AttributeProviderFactory = () => typeof(Measurements.CommentList.Comment).GetField("Date", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

        var info2 = new JsonPropertyInfoValues<string>
        {
            IsProperty = false,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Measurements.CommentList.Comment),
            Converter = null,
            Getter = static obj => ((Measurements.CommentList.Comment)obj).CreatedBy,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "CreatedBy",
            JsonPropertyName = null,
            AttributeProviderFactory = () => typeof(Measurements.CommentList.Comment).GetField("CreatedBy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

        var info3 = new JsonPropertyInfoValues<string>
        {
            IsProperty = false,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Measurements.CommentList.Comment),
            Converter = null,
            Getter = static obj => ((Measurements.CommentList.Comment)obj).SourceType,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "SourceType",
            JsonPropertyName = null,
            AttributeProviderFactory = () => typeof(Measurements.CommentList.Comment).GetField("SourceType", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        };

        properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

        return properties;
    }
    /// <summary>
    /// A null comment becomes JSON null. A non-null comment is written as an object with no members
    /// between its start and end, so this handler emits {} whatever the field values are.
    /// </summary>
    private void Measurements_CommentSerializeHandler(System.Text.Json.Utf8JsonWriter writer, Measurements.CommentList.Comment value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        writer.WriteEndObject();
    }

    /// <summary>
    /// Gives the one constructor parameter used by the parameterized creator. Its Position 0 is
    /// what places its value at args[0].
    /// </summary>
    private static JsonParameterInfoValues[] Measurements_CommentCtorParamInit()
    {
        return new JsonParameterInfoValues[]
        {
                new JsonParameterInfoValues
                {
                // Name must match the constructor's parameter name so that JSON members can be
                // bound to it. IsNullable true allows a null value to be bound.
                Name = "node",
                ParameterType = typeof(XmlNode),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
                }
        };
    }

    /// <summary>
    /// Caches the CoreReg type info on first read, in the same way as the other typed properties.
    /// </summary>
    public JsonTypeInfo<Measurements.CoreReg> CoreReg => _CoreReg ??= (JsonTypeInfo<Measurements.CoreReg>)Options.GetTypeInfo(typeof(Measurements.CoreReg));

    /// <summary>
    /// CoreReg gets neither an object creator nor a constructor-based creator, so this metadata
    /// offers no way to construct an instance when reading JSON. It only describes properties and a
    /// serialize handler.
    /// </summary>
    private JsonTypeInfo<Measurements.CoreReg> Create_CoreReg(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Measurements.CoreReg>(options, out JsonTypeInfo<Measurements.CoreReg> jsonTypeInfo))
        {
            JsonObjectInfoValues<Measurements.CoreReg> objectInfo = new JsonObjectInfoValues<Measurements.CoreReg>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => CoreRegPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = null,
                SerializeHandler = CoreRegSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Measurements.CoreReg>(options, objectInfo);
            // As with the other types, number handling stays at its default at type level.
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
