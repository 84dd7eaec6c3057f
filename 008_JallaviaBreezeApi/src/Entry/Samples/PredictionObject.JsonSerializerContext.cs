/*
 * Describes to System.Text.Json how PredictionObject and its nested Dto type map to JSON, with no
 * reflection needed at run time. Metadata for Dto is built on first use through the Dto property
 * and Create_Dto, then cached. PredictionObject metadata is split into three parts: an ordered
 * array of thirteen member descriptions, a direct writer that emits twelve of those members in the
 * same order, and a six-entry constructor parameter list. The property array, the writer and the
 * constructor list are positional, so their order and counts must stay in step with
 * PredictionObject's members and constructor.
 */
namespace Jallavia.Breeze.Api.Entry.Samples;

public partial class PredictionObjectJsonContext
{
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<PredictionObject.Dto> Dto
    {
        // The first read asks the options for the Dto metadata and stores it in _Dto, and later
        // reads return the stored instance. The cast is needed because GetTypeInfo returns the
        // non-generic JsonTypeInfo. If two threads read at once, both may resolve it, and
        // whichever assignment runs last is kept.
        get => _Dto ?? (_Dto = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<PredictionObject.Dto>)Options.GetTypeInfo(typeof(PredictionObject.Dto)));
    }

    /// <summary>
    /// Builds the Dto metadata against the given options. A converter registered on those options
    /// takes precedence, and the object description below is only built when none applies. Either
    /// way the result is stamped with this context before it is returned.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<PredictionObject.Dto> Create_Dto(global::System.Text.Json.JsonSerializerOptions options)
    {
        // If the options hold a custom converter for PredictionObject.Dto, jsonTypeInfo comes back
        // already populated and the whole object description is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<PredictionObject.Dto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<PredictionObject.Dto> jsonTypeInfo))
        {
            // Dto has no parameterless path: ObjectCreator is null, so deserialization must gather
            // constructor arguments first and then call the parameterized creator.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<PredictionObject.Dto> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new PredictionObject.Dto(((PredictionObject)args[0])),
                PropertyMetadataInitializer = _ => DtoPropInit(options),
                ConstructorParameterMetadataInitializer = DtoCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(PredictionObject.Dto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] {typeof(PredictionObject)}, modifiers: null),
                SerializeHandler = DtoSerializeHandler
            };

            // Combines the options and the description above into the final metadata. The options
            // are passed so converters for each member are resolved from the same configuration.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<PredictionObject.Dto>(options, objectInfo);
            // A null value means Dto sets no number handling of its own, so the setting from the
            // options applies instead.
            jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
        }

        // Runs for both branches, so metadata built by a runtime converter is also recorded as
        // coming from this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns one entry per serialized member of PredictionObject, in a fixed order: CameraId, Id,
    /// StartTime, EndTime, EndLine, ValueDescriptors, CreateObjectShape, SegmentationId, ClassId,
    /// StartLine, CenterPoint, BorderPoints, then Children. Every block follows the same pattern: a
    /// typed description with a getter and a lazy reflection lookup, turned into a JsonPropertyInfo
    /// by JsonMetadataServices with the given options.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PredictionObjectPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The size must equal the number of blocks below. Adding a member without growing the
        // array throws IndexOutOfRangeException at index 13, and an unfilled slot stays null.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[13];

        {
            // CameraId is a read-only int property. With Setter null it is written to JSON but
            // never assigned from a setter when reading.
            var info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                // These flags, together with the null Converter and default IgnoreCondition, mean
                // the member is a public, non-virtual property that uses the options' default int
                // converter and the options' ignore rules.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PredictionObject),
                Converter = null,
                Getter = static obj => ((PredictionObject)obj).CameraId,
                Setter = null,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "CameraId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PredictionObject).GetProperty("CameraId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            // Slot 0 pairs with the first member the direct writer below emits.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info);
        }

        {
            // Id is a read-only string. A null Id serializes as JSON null, because WriteString in
            // the writer below emits null for a null string.
            var info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PredictionObject),
                Converter = null,
                Getter = static obj => ((PredictionObject)obj).Id,
                Setter = null,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PredictionObject).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info);
        }

        {
            // StartTime, EndTime, EndLine and StartLine are all read-only long properties
            // described the same way, differing only in name and slot.
            var info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PredictionObject),
                Converter = null,
                Getter = static obj => ((PredictionObject)obj).StartTime,
                Setter = null,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "StartTime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PredictionObject).GetProperty("StartTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info);
        }

        {
            var info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PredictionObject),
                Converter = null,
                Getter = static obj => ((PredictionObject)obj).EndTime,
                Setter = null,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "EndTime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PredictionObject).GetProperty("EndTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info);
        }

        {
            var info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PredictionObject),
                Converter = null,
                Getter = static obj => ((PredictionObject)obj).EndLine,
                Setter = null,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "EndLine",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PredictionObject).GetProperty("EndLine", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info);
        }

        {
            // ValueDescriptors is exposed as a concrete List, so its element metadata comes from
            // the options for List of Workflow.ValueDescriptor.
            var info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<Workflow.ValueDescriptor>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PredictionObject),
                Converter = null,
                Getter = static obj => ((PredictionObject)obj).ValueDescriptors,
                Setter = null,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ValueDescriptors",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PredictionObject).GetProperty("ValueDescriptors", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.List<Workflow.ValueDescriptor>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<Workflow.ValueDescriptor>>(options, info);
        }

        {
            // CreateObjectShape is a read-only bool. A constructor parameter createObjectShape
            // appears in the list at the end of this file.
            var info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PredictionObject),
                Converter = null,
                Getter = static obj => ((PredictionObject)obj).CreateObjectShape,
                Setter = null,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "CreateObjectShape",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PredictionObject).GetProperty("CreateObjectShape", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info);
        }

        {
            // SegmentationId is a read-only string handled like Id.
            var info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PredictionObject),
                Converter = null,
                Getter = static obj => ((PredictionObject)obj).SegmentationId,
                Setter = null,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "SegmentationId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PredictionObject).GetProperty("SegmentationId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info);
        }

        {
            // ClassId is a byte, so it is written as a JSON number from 0 to 255, not as a base64
            // string.
            var info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<byte>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PredictionObject),
                Converter = null,
                Getter = static obj => ((PredictionObject)obj).ClassId,
                Setter = null,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ClassId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PredictionObject).GetProperty("ClassId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(byte), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<byte>(options, info);
        }

        {
            var info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PredictionObject),
                Converter = null,
                Getter = static obj => ((PredictionObject)obj).StartLine,
                Setter = null,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "StartLine",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PredictionObject).GetProperty("StartLine", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info);
        }

        {
            // CenterPoint and BorderPoints use the program's own RtPixelFloat and RtPixelList
            // types. Their shape in JSON comes from the metadata the options hold for those types.
            var info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PredictionObject),
                Converter = null,
                Getter = static obj => ((PredictionObject)obj).CenterPoint,
                Setter = null,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "CenterPoint",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PredictionObject).GetProperty("CenterPoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat>(options, info);
        }

        {
            var info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Util.Image.RtPixelList>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PredictionObject),
                Converter = null,
                Getter = static obj => ((PredictionObject)obj).BorderPoints,
                Setter = null,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "BorderPoints",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PredictionObject).GetProperty("BorderPoints", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Jallavia.Breeze.Api.Util.Image.RtPixelList), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Jallavia.Breeze.Api.Util.Image.RtPixelList>(options, info);
        }

        {
            // Children is the only member here that is a field rather than a property, and the
            // only one with a setter, so it alone can be assigned after construction during
            // deserialization.
            var info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IList<PredictionObject>>
            {
                // IsProperty false marks this as a field, which is why its attribute lookup below
                // uses GetField instead of GetProperty.
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PredictionObject),
                Converter = null,
                Getter = static obj => ((PredictionObject)obj).Children,
                Setter = static (obj, value) => ((PredictionObject)obj).Children = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Children",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PredictionObject).GetField("Children", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic)
            };

            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IList<PredictionObject>>(options, info);
        }

        // The array order is the order members appear in when the serializer walks this metadata.
        return properties;
    }

    /// <summary>
    /// Writes a PredictionObject straight to the writer, skipping the per-property metadata walk.
    /// The member order matches slots 0 to 11 of the property array.
    /// </summary>
    private void PredictionObjectSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, PredictionObject value)
    {
        // A null instance becomes a JSON null literal instead of an empty object, and nothing else
        // is written.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Each WriteX call below writes a name-value pair in one step, using the matching
        // PropName_ value as the JSON key.
        writer.WriteStartObject();
        // CameraId, StartTime, EndTime and EndLine are primitive numbers, so their values are
        // written inline with no nested handler.
        writer.WriteNumber(PropName_CameraId, value.CameraId);
        writer.WriteString(PropName_Id, value.Id);
        writer.WriteNumber(PropName_StartTime, value.StartTime);
        writer.WriteNumber(PropName_EndTime, value.EndTime);
        writer.WriteNumber(PropName_EndLine, value.EndLine);
        // Nested values are written in two steps: the key goes first, then the helper handler
        // writes only the value, either an array or object, or null.
        writer.WritePropertyName(PropName_ValueDescriptors);
        ListValueDescriptorSerializeHandler(writer, value.ValueDescriptors);
        writer.WriteBoolean(PropName_CreateObjectShape, value.CreateObjectShape);
        writer.WriteString(PropName_SegmentationId, value.SegmentationId);
        // The byte ClassId widens to a number. For example, a ClassId of 7 is written as
        // "ClassId":7.
        writer.WriteNumber(PropName_ClassId, value.ClassId);
        writer.WriteNumber(PropName_StartLine, value.StartLine);
        // CenterPoint and BorderPoints use the same two-step pattern as ValueDescriptors, each
        // with its own type's handler.
        writer.WritePropertyName(PropName_CenterPoint);
        RtPixelFloatSerializeHandler(writer, value.CenterPoint);
        writer.WritePropertyName(PropName_BorderPoints);
        RtPixelListSerializeHandler(writer, value.BorderPoints);
        // Closes the object opened above. Every early return happens before WriteStartObject, so
        // the writer's nesting always stays balanced.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes PredictionObject's six-argument constructor in declaration order. Position must
    /// match the index the parameter has in the constructor, because argument values are placed
    /// into the creator's object array by that index.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PredictionObjectCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // The two bool parameters and cameraId are value types, so IsNullable is false for
            // them. The reference-typed parameters sample, frames and nodes are marked nullable.
            // No parameter has a default value, so DefaultValue is unused.
            Name = "cameraId",
            ParameterType = typeof(int),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = default,
            IsNullable = false,
        },
        new()
        {
            Name = "sample",
            ParameterType = typeof(Sample),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = default,
            IsNullable = true,
        },
        new()
        {
            Name = "frames",
            ParameterType = typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrameStackList),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = default,
            IsNullable = true,
        },
        new()
        {
            Name = "nodes",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.DescriptorTreeNode>),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = default,
            IsNullable = true,
        },
        new()
        {
            Name = "createObjectShape",
            ParameterType = typeof(bool),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = default,
            IsNullable = false,
        },
        new()
        {
            Name = "childObject",
            ParameterType = typeof(bool),
            Position = 5,
            HasDefaultValue = false,
            DefaultValue = default,
            IsNullable = false,
        },
    };
}
