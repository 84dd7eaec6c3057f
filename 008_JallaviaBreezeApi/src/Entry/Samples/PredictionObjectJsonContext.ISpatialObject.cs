/*
 * Supplies System.Text.Json contracts and fast write paths for a spatial image object and the
 * path, pixel and float-point types it holds, as members of the PredictionObjectJsonContext
 * resolver. Each nested type follows one pattern: a public property caches the JsonTypeInfo that
 * Options.GetTypeInfo resolves, a Create_ method builds that info unless a runtime converter takes
 * over, a PropInit method lists the members the library may read or write, and a SerializeHandler
 * writes JSON straight to a Utf8JsonWriter. ISpatialObjectSerializeHandler calls the nested
 * handlers in a fixed order, so the order of keys in the output follows the code. Keys come from
 * shared PropName_ members, so every handler writes the same spelling for the same name.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    /// <summary>
    /// Provides metadata about the type to the <c>System.Text.Json</c> serializer.
    /// </summary>
    public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes an ISpatialObject as one JSON object: nested members go to their own handler
        /// after WritePropertyName, and scalar members are written with WriteNumber, so the writer
        /// is always positioned for a value when a nested handler runs.
        /// </summary>
        private void ISpatialObjectSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.Util.Image.ISpatialObject? value)
        {
            // A null reference becomes a JSON null rather than an empty object, so a caller can
            // write this value wherever any JSON value is allowed.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Everything up to WriteEndObject lands inside this one object, in exactly the order
            // the calls appear.
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Path);
            // RtPathListSerializeHandler writes null itself when Path is null, so a missing path
            // yields a null under the path key rather than an omitted key.
            RtPathListSerializeHandler(writer, value.Path);
            writer.WritePropertyName(PropName_CenterPoint);
            RtPixelFloatSerializeHandler(writer, value.CenterPoint);
            writer.WritePropertyName(PropName_BoundingBox);
            RtRectangleSerializeHandler(writer, value.BoundingBox);
            // WriteNumber writes the key and the number in one call, so these scalar members need
            // no separate WritePropertyName; the overload used follows each member's numeric type.
            writer.WriteNumber(PropName_Resolution, value.Resolution);
            writer.WriteNumber(PropName_Max, value.Max);
            writer.WriteNumber(PropName_PixelCount, value.PixelCount);
            writer.WriteNumber(PropName_Height, value.Height);
            writer.WriteNumber(PropName_Width, value.Width);
            writer.WriteNumber(PropName_Circumference, value.Circumference);
            writer.WriteNumber(PropName_Regularity, value.Regularity);
            writer.WriteNumber(PropName_Roundness, value.Roundness);
            writer.WriteNumber(PropName_Orientation, value.Orientation);
            writer.WriteNumber(PropName_D1, value.D1);
            writer.WriteNumber(PropName_D2, value.D2);
            writer.WritePropertyName(PropName_AxisPercentages);
            // As with the other nested members, the key has just been written, so the handler must
            // emit exactly one value (an object, array or null) to keep the writer's state valid.
            AxisPercentagesSerializeHandler(writer, value.AxisPercentages);
            writer.WritePropertyName(PropName_Sample);
            SampleSerializeHandler(writer, value.Sample);
            writer.WritePropertyName(PropName_Attributes);
            // Attributes goes to the string-to-string dictionary handler and is the last member
            // written, after the sample.
            DictionaryStringStringSerializeHandler(writer, value.Attributes);
            // Balances the WriteStartObject above; without it the writer would still be inside
            // this object when the caller writes its next token.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPathList> RtPathList
        {
            get {
                // On first access the backing field is null, so the type info is resolved through
                // Options and cached; later reads return that same instance without another
                // lookup.
                return _RtPathList ??= (JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPathList>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Util.Image.RtPathList));
            }
        }

        /// <summary>
        /// Builds the RtPathList contract that Options.GetTypeInfo hands back, either from a
        /// runtime converter or from the object metadata assembled below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPathList> Create_RtPathList(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the helper succeeds, its type info is used as is and the object metadata below is
            // never built; otherwise an object contract is assembled by hand.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Util.Image.RtPathList>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPathList> jsonTypeInfo))
            {
                // Deserialization uses the parameterless constructor from ObjectCreator and then
                // the setters listed by RtPathListPropInit; the property list is built only when
                // the library calls PropertyMetadataInitializer.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.Util.Image.RtPathList> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Jallavia.Breeze.Api.Util.Image.RtPathList(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RtPathListPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(Jallavia.Breeze.Api.Util.Image.RtPathList).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = RtPathListSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.Util.Image.RtPathList>(options, objectInfo);
                // Null means no type-level number-handling override, so the setting on the options
                // applies to this type's numeric members.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so a type info that came from a runtime converter is also
            // tagged as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Lists the three members of RtPathList that the library knows about: the First property
        /// and the List and Length fields, in that index order.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RtPathListPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array size must equal the number of entries filled below; a gap would leave a
            // null slot in the metadata.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Util.Image.RtPath>
            {
                // First is a property with a getter and no setter, so it is written on
                // serialization but never populated when reading JSON.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.RtPathList),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.RtPathList)obj).First,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "First",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Util.Image.RtPathList).GetProperty("First", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance| global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Jallavia.Breeze.Api.Util.Image.RtPath), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Util.Image.RtPath>>
            {
                // List is a public field without [JsonInclude], so the library reads or writes it
                // only when the options have IncludeFields turned on.
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.RtPathList),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.RtPathList)obj).List,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Image.RtPathList)obj).List = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "List",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Util.Image.RtPathList).GetField("List", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance| global::System.Reflection.BindingFlags.NonPublic)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Length is a settable int field, handled under the same IncludeFields rule as List.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.RtPathList),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.RtPathList)obj).Length,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Image.RtPathList)obj).Length = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Length",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Util.Image.RtPathList).GetField("Length", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance| global::System.Reflection.BindingFlags.NonPublic)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        /// <summary>
        /// Fast write path for RtPathList used by ISpatialObjectSerializeHandler and by the
        /// SerializeHandler set in Create_RtPathList.
        /// </summary>
        private void RtPathListSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.Util.Image.RtPathList? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Only First is written here; the List and Length fields registered in
            // RtPathListPropInit do not appear in this output.
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_First);
            // First goes through RtPathSerializeHandler, which writes null when First is null, so
            // the key is always followed by a value.
            RtPathSerializeHandler(writer, value.First);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPath> RtPath
        {
            get {
                // Lazily resolves and caches the RtPath type info through Options, in the same way
                // as the RtPathList property above.
                return _RtPath ??= (JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPath>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Util.Image.RtPath));
            }
        }

        /// <summary>
        /// Same construction as Create_RtPathList: a runtime converter wins if the helper finds
        /// one, otherwise an object contract with a parameterless creator is built.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPath> Create_RtPath(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Util.Image.RtPath>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPath> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.Util.Image.RtPath> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Jallavia.Breeze.Api.Util.Image.RtPath(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RtPathPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(Jallavia.Breeze.Api.Util.Image.RtPath).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = RtPathSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.Util.Image.RtPath>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds the two-entry metadata array that Create_RtPath passes to
        /// PropertyMetadataInitializer; it runs only when the library invokes that lambda.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RtPathPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.RtPixelList),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.RtPixelList)obj).Length,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Length",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Util.Image.RtPixelList).GetProperty("Length", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance| global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // Each CreatePropertyInfo call turns one JsonPropertyInfoValues record into a
            // JsonPropertyInfo bound to the given options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Util.Image.RtPixel>>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.RtPixelList),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.RtPixelList)obj).Pixels,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Pixels",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Util.Image.RtPixelList).GetField("Pixels", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance| global::System.Reflection.BindingFlags.NonPublic)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        /// <summary>
        /// Writes an RtPath as an object with a single numeric length member, or JSON null for a
        /// null reference.
        /// </summary>
        private void RtPathSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.Util.Image.RtPath? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteNumber emits key and value together, so this one call is the whole body of the
            // object.
            writer.WriteNumber(PropName_Length, value.Length);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPixel> RtPixel
        {
            get {
                // Lazily resolves and caches the RtPixel type info, as the properties above do.
                return _RtPixel ??= (JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPixel>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Util.Image.RtPixel));
            }
        }

        /// <summary>
        /// Builds the RtPixel contract; X and Y are settable fields, so a parameterless constructor
        /// followed by field setters is enough to read one back.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPixel> Create_RtPixel(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Util.Image.RtPixel>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPixel> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.Util.Image.RtPixel> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Jallavia.Breeze.Api.Util.Image.RtPixel(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RtPixelPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(Jallavia.Breeze.Api.Util.Image.RtPixel).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = RtPixelSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.Util.Image.RtPixel>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Lists the X and Y fields of RtPixel; both have getters and setters and, being fields,
        /// follow the IncludeFields setting on the options.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RtPixelPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.RtPixel),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.RtPixel)obj).X,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Image.RtPixel)obj).X = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "X",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Util.Image.RtPixel).GetField("X", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance| global::System.Reflection.BindingFlags.NonPublic)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.RtPixel),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.RtPixel)obj).Y,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Image.RtPixel)obj).Y = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Y",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Util.Image.RtPixel).GetField("Y", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance| global::System.Reflection.BindingFlags.NonPublic)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        /// <summary>
        /// Write path for RtPixel: a null reference becomes JSON null, and any other value becomes
        /// an object with no members, as the calls below show.
        /// </summary>
        private void RtPixelSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.Util.Image.RtPixel? value)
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
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat> RtPixelFloat
        {
            get {
                // Lazily resolves and caches the RtPixelFloat type info through Options.
                return _RtPixelFloat ??= (JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat));
            }
        }

        /// <summary>
        /// Builds the RtPixelFloat contract around its two-float constructor instead of a
        /// parameterless one, since ObjectCreator is null here.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat> Create_RtPixelFloat(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat> jsonTypeInfo))
            {
                // The library gathers constructor arguments into args in the order given by
                // RtPixelFloatCtorParamInit; with args = [1.5f, 2f] the creator calls new
                // RtPixelFloat(1.5f, 2f). The (float) casts unbox, so each slot must hold a boxed
                // float.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat((float)args[0], (float)args[1]),
                    PropertyMetadataInitializer = _ => RtPixelFloatPropInit(options),
                    ConstructorParameterMetadataInitializer = RtPixelFloatCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(Jallavia.Breeze.Api.Util.Image.RtPixelFloat).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[]{ typeof(float), typeof(float) }, modifiers: null),
                    SerializeHandler = RtPixelFloatSerializeHandler
                };

                // The contract combines the constructor metadata with the members from
                // RtPixelFloatPropInit, and RtPixelFloatSerializeHandler is used for writing.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Tagging the result with this context happens for both the converter branch and the
            // object-metadata branch, as in the other Create_ methods.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
