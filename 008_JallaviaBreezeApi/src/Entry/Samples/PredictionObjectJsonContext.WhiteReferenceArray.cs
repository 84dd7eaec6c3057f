/*
 * Supplies System.Text.Json metadata and fast-path writers for WhiteReference arrays,
 * SpectralReferenceQuality, its nested ReferenceState enum and the IRawFile interface, as part of
 * a partial JsonSerializerContext. Each Create_ method first checks whether the options carry a
 * converter for the type added at runtime, and uses it if so; otherwise it builds metadata from
 * property descriptors and a serialize handler. Either way the result is stamped with this context
 * as its originating resolver. The public properties cache what Options.GetTypeInfo returns, so
 * nested handlers such as the State write reuse one JsonTypeInfo per context instance.
 */
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Raw;
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS8620, CS8714
#nullable disable annotations

namespace Jallavia.Breeze.Api.Entry.Samples
{
    /// <summary>
    /// Apply this JsonSerializerContext metadata to JsonSerializerOptions using the
    /// JsonSerializerOptions.AddContext{TContext}() method, or by directly setting
    /// the JsonSerializerOptions.TypeInfoResolver property to an instance of this type.
    /// </summary>
    public partial class PredictionObjectJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the metadata for WhiteReference[]; a converter registered at runtime on the
        /// options wins over the handler-based array metadata built below.
        /// </summary>
        private JsonTypeInfo<WhiteReference[]> Create_WhiteReferenceArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<WhiteReference[]>(options, out JsonTypeInfo<WhiteReference[]> jsonTypeInfo))
            {
                // No ObjectCreator is given, so this description offers no factory for the array;
                // the SerializeHandler is the fast path used when writing.
                JsonCollectionInfoValues<WhiteReference[]> values = new JsonCollectionInfoValues<WhiteReference[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = WhiteReferenceArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo(options, values);
                // A null NumberHandling adds no type-level override, so number handling comes from
                // the options and the element metadata.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both branches, including when a runtime converter was found, so every
            // returned JsonTypeInfo names this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a WhiteReference[] straight to the writer without going through a converter; each
        /// element is delegated to WhiteReferenceSerializeHandler, so the element shape is decided
        /// there.
        /// </summary>
        private void WhiteReferenceArraySerializeHandler(Utf8JsonWriter writer, WhiteReference[] value)
        {
            // A null array becomes the JSON literal null rather than an empty array, so null and
            // empty stay distinguishable in the output.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // For an array of length two this yields [elem0,elem1]; the writer inserts the commas,
            // and an empty array yields [].
            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                WhiteReferenceSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Lazily fetches the metadata from Options and stores it with ??=, so after the first
        /// non-null result later reads skip Options.GetTypeInfo.
        /// </summary>
        public JsonTypeInfo<SpectralReferenceQuality> SpectralReferenceQuality
        {
            get => _SpectralReferenceQuality ??= (JsonTypeInfo<SpectralReferenceQuality>)Options.GetTypeInfo(typeof(SpectralReferenceQuality));
        }

        /// <summary>
        /// Describes SpectralReferenceQuality as a JSON object; property metadata is produced on
        /// demand by SpectralReferenceQualityPropInit, and writing can use the fast-path handler.
        /// </summary>
        private JsonTypeInfo<SpectralReferenceQuality> Create_SpectralReferenceQuality(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<SpectralReferenceQuality>(options, out JsonTypeInfo<SpectralReferenceQuality> jsonTypeInfo))
            {
                // Both creators are null, so this metadata gives the serializer no way to
                // construct a SpectralReferenceQuality; it only describes how to read its
                // properties.
                JsonObjectInfoValues<SpectralReferenceQuality> objectInfo = new JsonObjectInfoValues<SpectralReferenceQuality>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SpectralReferenceQualityPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = SpectralReferenceQualitySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns one JsonPropertyInfo per serialized member, in the same order the fast-path
        /// handler writes them. The array length of seven must match the number of descriptors
        /// filled in below, or a slot is left null.
        /// </summary>
        private static JsonPropertyInfo[] SpectralReferenceQualityPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[7];

            // Each descriptor pairs a compiled getter with the declared CLR name. JsonPropertyName
            // is null, so the JSON name comes from the options' naming policy applied to
            // PropertyName.
            var info0 = new JsonPropertyInfoValues<FloatMatrix>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SpectralReferenceQuality),
                Converter = null,
                Getter = static obj => ((SpectralReferenceQuality)obj).StDevLines,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StDevLines",
                JsonPropertyName = null,
#pragma warning disable CS0618 // Calling members marked as Obsolete
                AttributeProviderFactory = static () => typeof(SpectralReferenceQuality).GetProperty("StDevLines", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(FloatMatrix), Type.EmptyTypes, null),
#pragma warning restore CS0618
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SpectralReferenceQuality),
                Converter = null,
                Getter = static obj => ((SpectralReferenceQuality)obj).StdErrLinesMaxPercent,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StdErrLinesMaxPercent",
                JsonPropertyName = null,
#pragma warning disable CS0618 // Calling members marked as Obsolete
                AttributeProviderFactory = static () => typeof(SpectralReferenceQuality).GetProperty("StdErrLinesMaxPercent", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(float), Type.EmptyTypes, null),
#pragma warning restore CS0618
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            // MaxValues and CubeStats are typed with FrameStatistics summary types, and their JSON
            // shape comes from those types' own metadata.
            var info2 = new JsonPropertyInfoValues<Util.FrameStatistics.Top95Summary>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SpectralReferenceQuality),
                Converter = null,
                Getter = static obj => ((SpectralReferenceQuality)obj).MaxValues,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxValues",
                JsonPropertyName = null,
#pragma warning disable CS0618 // Calling members marked as Obsolete
                AttributeProviderFactory = static () => typeof(SpectralReferenceQuality).GetProperty("MaxValues", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(Util.FrameStatistics.Top95Summary), Type.EmptyTypes, null),
#pragma warning restore CS0618
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<Util.FrameStatistics.DistributionSummary>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SpectralReferenceQuality),
                Converter = null,
                Getter = static obj => ((SpectralReferenceQuality)obj).CubeStats,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CubeStats",
                JsonPropertyName = null,
#pragma warning disable CS0618 // Calling members marked as Obsolete
                AttributeProviderFactory = static () => typeof(SpectralReferenceQuality).GetProperty("CubeStats", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(Util.FrameStatistics.DistributionSummary), Type.EmptyTypes, null),
#pragma warning restore CS0618
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            // State is the only member with both getter and setter, so it is the only property
            // this metadata can assign.
            var info4 = new JsonPropertyInfoValues<SpectralReferenceQuality.ReferenceState>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SpectralReferenceQuality),
                Converter = null,
                Getter = static obj => ((SpectralReferenceQuality)obj).State,
                Setter = static (obj, value) => ((SpectralReferenceQuality)obj).State = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "State",
                JsonPropertyName = null,
#pragma warning disable CS0618 // Calling members marked as Obsolete
                AttributeProviderFactory = static () => typeof(SpectralReferenceQuality).GetProperty("State", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(SpectralReferenceQuality.ReferenceState), Type.EmptyTypes, null),
#pragma warning restore CS0618
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Message is flagged IsVirtual = true, unlike the other six, which lets the metadata
            // account for a property that may be overridden.
            var info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(SpectralReferenceQuality),
                Converter = null,
                Getter = static obj => ((SpectralReferenceQuality)obj).Message,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
#pragma warning disable CS0618 // Calling members marked as Obsolete
                AttributeProviderFactory = static () => typeof(SpectralReferenceQuality).GetProperty("Message", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null),
#pragma warning restore CS0618
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            // Edges is serialized through int[] metadata; a null array there is handled by
            // Int32ArraySerializeHandler.
            var info6 = new JsonPropertyInfoValues<int[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SpectralReferenceQuality),
                Converter = null,
                Getter = static obj => ((SpectralReferenceQuality)obj).Edges,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Edges",
                JsonPropertyName = null,
#pragma warning disable CS0618 // Calling members marked as Obsolete
                AttributeProviderFactory = static () => typeof(SpectralReferenceQuality).GetProperty("Edges", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(int[]), Type.EmptyTypes, null),
#pragma warning restore CS0618
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            return properties;
        }

        /// <summary>
        /// Writes the seven properties in a fixed order: StDevLines, StdErrLinesMaxPercent,
        /// MaxValues, CubeStats, State, Message, Edges. The PropName_ fields hold the property
        /// names used for output, and nested values go through the matching handlers in this class.
        /// </summary>
        private void SpectralReferenceQualitySerializeHandler(Utf8JsonWriter writer, SpectralReferenceQuality value)
        {
            // A null instance is written as JSON null and no object braces are opened.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_StDevLines);
            FloatMatrixSerializeHandler(writer, value.StDevLines);

            // The float is written as a JSON number directly, without any per-property
            // number-handling override.
            writer.WriteNumber(PropName_StdErrLinesMaxPercent, value.StdErrLinesMaxPercent);

            writer.WritePropertyName(PropName_MaxValues);
            Top95SummarySerializeHandler(writer, value.MaxValues);

            writer.WritePropertyName(PropName_CubeStats);
            DistributionSummarySerializeHandler(writer, value.CubeStats);

            writer.WritePropertyName(PropName_State);
            // State goes through JsonSerializer.Serialize with the cached ReferenceState metadata
            // rather than a direct write, so a runtime converter for the enum, if the options
            // carry one, also governs this nested value.
            JsonSerializer.Serialize(writer, value.State, ReferenceState);

            // WriteString with a null string writes JSON null for the value, so a missing message
            // still produces the Message key.
            writer.WriteString(PropName_Message, value.Message);

            writer.WritePropertyName(PropName_Edges);
            Int32ArraySerializeHandler(writer, value.Edges);

            // Must balance the WriteStartObject above; an early return between them would leave
            // the writer with an unclosed object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Cached the same way as SpectralReferenceQuality;
        /// SpectralReferenceQualitySerializeHandler reads it for each State it writes.
        /// </summary>
        public JsonTypeInfo<SpectralReferenceQuality.ReferenceState> ReferenceState
        {
            get => _ReferenceState ??= (JsonTypeInfo<SpectralReferenceQuality.ReferenceState>)Options.GetTypeInfo(typeof(SpectralReferenceQuality.ReferenceState));
        }

        /// <summary>
        /// Enums are treated as simple values: without a runtime converter the library's enum
        /// converter for the options is used, and no property metadata or serialize handler is
        /// involved.
        /// </summary>
        private JsonTypeInfo<SpectralReferenceQuality.ReferenceState> Create_ReferenceState(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<SpectralReferenceQuality.ReferenceState>(options, out JsonTypeInfo<SpectralReferenceQuality.ReferenceState> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<SpectralReferenceQuality.ReferenceState>(options, JsonMetadataServices.GetEnumConverter<SpectralReferenceQuality.ReferenceState>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Metadata for the IRawFile interface, cached like the other type-info properties of this
        /// context.
        /// </summary>
        public JsonTypeInfo<IRawFile> IRawFile
        {
            get => _IRawFile ??= (JsonTypeInfo<IRawFile>)Options.GetTypeInfo(typeof(IRawFile));
        }

        /// <summary>
        /// Because the declared type is an interface, the metadata built here covers the members
        /// IRawFilePropInit lists for IRawFile, and IRawFileSerializeHandler writes those.
        /// </summary>
        private JsonTypeInfo<IRawFile> Create_IRawFile(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<IRawFile>(options, out JsonTypeInfo<IRawFile> jsonTypeInfo))
            {
                // With no creators, this metadata cannot build an IRawFile; it only describes how
                // to write one.
                JsonObjectInfoValues<IRawFile> objectInfo = new JsonObjectInfoValues<IRawFile>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => IRawFilePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = IRawFileSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // As with the other factories, the resolver is stamped even when a runtime converter
            // was found, so callers can trace the JsonTypeInfo back to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
