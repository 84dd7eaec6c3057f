/*
 * Supplies System.Text.Json metadata and direct writers for a real-time model frame, its
 * frame-type enum, a module interface, a reference-type enum and model parameter objects, as part
 * of a larger serializer context. Each public property fetches its JsonTypeInfo once through
 * Options.GetTypeInfo and keeps it in a backing field, while the Create_ methods build metadata
 * for the same types. Enums get an enum converter, and object types get a JsonObjectInfoValues
 * that ties a creator, a property initializer and a serialize handler together. The serialize
 * handlers write objects straight to a Utf8JsonWriter in a fixed property order, handing nested
 * values to other handlers and type-info properties of the same context.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Jallavia.Breeze.Api.Entry.Samples {

    public partial class PredictionObjectJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes an RtModelFrame as a JSON object by hand. A null frame becomes JSON null;
        /// otherwise ten members are written in the order Type, Analyse, Pool, DataType,
        /// FloatMatrices, Rows, Columns, FrameSize, BandNames, RgbBands. Changing the order of
        /// these calls changes the order of properties in the output.
        /// </summary>
        private void RtModelFrameSerializeHandler(Utf8JsonWriter writer, global::Jallavia.Breeze.Api.RealTime.Frames.RtModelFrame value)
        {
            // The null check has to come before WriteStartObject, because once an object is
            // started it cannot be replaced by a null token.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Type);
            // The enum member goes through JsonSerializer with the ModelFrameType metadata, so the
            // converter that metadata carries decides its format.
            JsonSerializer.Serialize(writer, value.Type, ModelFrameType);
            writer.WritePropertyName(PropName_Analyse);
            AnalyseSerializeHandler(writer, value.Analyse);
            writer.WritePropertyName(PropName_Pool);
            IFrameReleasePoolSerializeHandler(writer, value.Pool);
            writer.WritePropertyName(PropName_DataType);
            // DataType is written through the DataSize type info of this context rather than by a
            // dedicated handler.
            JsonSerializer.Serialize(writer, value.DataType, DataSize);
            writer.WritePropertyName(PropName_FloatMatrices);
            FloatMatrixArraySerializeHandler(writer, value.FloatMatrices);
            writer.WritePropertyName(PropName_Rows);
            BandCountSerializeHandler(writer, value.Rows);
            writer.WritePropertyName(PropName_Columns);
            LineWidthSerializeHandler(writer, value.Columns);
            // FrameSize is a plain number, so its name and value are written in one call instead
            // of a separate property name and handler.
            writer.WriteNumber(PropName_FrameSize, value.FrameSize);
            writer.WritePropertyName(PropName_BandNames);
            BandNamesSerializeHandler(writer, value.BandNames);
            writer.WritePropertyName(PropName_RgbBands);
            RgbBandsSerializeHandler(writer, value.RgbBands);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Resolves metadata once per context instance: the first read asks Options.GetTypeInfo and
        /// stores the result in _ModelFrameType, and later reads return the stored value without
        /// another lookup.
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtModelFrame.ModelFrameType> ModelFrameType => _ModelFrameType ??= (JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtModelFrame.ModelFrameType>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtModelFrame.ModelFrameType));

        /// <summary>
        /// Builds metadata for the frame-type enum. Type info from the runtime converter helper
        /// wins; otherwise a value info wrapping the enum converter from the options is made.
        /// </summary>
        private JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtModelFrame.ModelFrameType> Create_ModelFrameType(JsonSerializerOptions options)
        {
            // When the helper yields type info, that info is used unchanged except for the
            // resolver mark below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.RealTime.Frames.RtModelFrame.ModelFrameType>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtModelFrame.ModelFrameType> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtModelFrame.ModelFrameType>(options, JsonMetadataServices.GetEnumConverter<global::Jallavia.Breeze.Api.RealTime.Frames.RtModelFrame.ModelFrameType>(options));
            }

            // Marks this context as the resolver that produced the metadata, whichever branch
            // built it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Same cache-on-first-read pattern as ModelFrameType, here for the module interface.
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.IRtModule> IRtModule => _IRtModule ??= (JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.IRtModule>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.RealTime.IRtModule));

        /// <summary>
        /// Object metadata for the interface has no creator, since an interface cannot be
        /// instantiated. This metadata can therefore write a module but cannot build one while
        /// reading JSON.
        /// </summary>
        private JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.IRtModule> Create_IRtModule(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.RealTime.IRtModule>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.IRtModule> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Jallavia.Breeze.Api.RealTime.IRtModule> objectInfo = new JsonObjectInfoValues<global::Jallavia.Breeze.Api.RealTime.IRtModule>()
                {
                    // With both creators null there is no constructor path at all. Property
                    // metadata comes lazily from IRtModulePropInit.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => IRtModulePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = IRtModuleSerializeHandler
                };

                // CreateObjectInfo combines the creator, the property initializer and the
                // serialize handler into type info bound to these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.RealTime.IRtModule>(options, objectInfo);
                // Null number handling leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns an empty array, so no interface members take part in metadata-driven
        /// serialization.
        /// </summary>
        private static JsonPropertyInfo[] IRtModulePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[0];
            return properties;
        }
        /// <summary>
        /// Writes a non-null module as an empty object, which matches the empty property list. For
        /// example, any implementation becomes {} whatever data it carries, and null becomes JSON
        /// null.
        /// </summary>
        private void IRtModuleSerializeHandler(Utf8JsonWriter writer, global::Jallavia.Breeze.Api.RealTime.IRtModule value)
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
        /// Cached lookup for the predictor's reference-type enum, following the same ??= pattern.
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.RtFramePredictor.ReferenceTypeEnum> ReferenceTypeEnum => _ReferenceTypeEnum ??= (JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.RtFramePredictor.ReferenceTypeEnum>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.RealTime.RtFramePredictor.ReferenceTypeEnum));

        /// <summary>
        /// Mirrors Create_ModelFrameType for a different enum: the runtime converter comes first,
        /// and otherwise the enum converter from the options is used.
        /// </summary>
        private JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.RtFramePredictor.ReferenceTypeEnum> Create_ReferenceTypeEnum(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.RealTime.RtFramePredictor.ReferenceTypeEnum>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.RtFramePredictor.ReferenceTypeEnum> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Jallavia.Breeze.Api.RealTime.RtFramePredictor.ReferenceTypeEnum>(options, JsonMetadataServices.GetEnumConverter<global::Jallavia.Breeze.Api.RealTime.RtFramePredictor.ReferenceTypeEnum>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Cached lookup for model parameters.
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.RtModelParameters> RtModelParameters => _RtModelParameters ??= (JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.RtModelParameters>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters));

        /// <summary>
        /// Unlike the interface and RtModel, this type has a creator, so readers can construct
        /// instances through its parameterless constructor.
        /// </summary>
        private JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.RtModelParameters> Create_RtModelParameters(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.RealTime.RtModelParameters>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.RtModelParameters> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Jallavia.Breeze.Api.RealTime.RtModelParameters> objectInfo = new JsonObjectInfoValues<global::Jallavia.Breeze.Api.RealTime.RtModelParameters>()
                {
                    // The attribute provider below looks up the parameterless instance constructor
                    // by reflection, public or not, only when constructor attributes are
                    // requested.
                    ObjectCreator = () => new global::Jallavia.Breeze.Api.RealTime.RtModelParameters(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RtModelParametersPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder:null, global::System.Array.Empty<global::System.Type>(), modifiers:null),
                    SerializeHandler = RtModelParametersSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.RealTime.RtModelParameters>(options, objectInfo);
                // As with the interface, null defers number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds property metadata for five members. Array slots 0 to 4 follow the same order in
        /// which the serialize handler writes them.
        /// </summary>
        private static JsonPropertyInfo[] RtModelParametersPropInit(JsonSerializerOptions options)
        {
            // The length must match the number of info blocks below. An extra slot would stay
            // null, and a missing one would throw IndexOutOfRangeException on assignment.
            var properties = new JsonPropertyInfo[5];

            // Model is marked public and virtual. With no setter in this metadata, JSON input
            // cannot assign it.
            var info0 = new JsonPropertyInfoValues<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.RtModelParameters)obj).Model,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Model",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters).GetProperty("Model", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder:null, returnType:typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel), types:global::System.Array.Empty<global::System.Type>(), modifiers:null),
            };
            // CreatePropertyInfo turns the value block into a JsonPropertyInfo bound to these
            // options.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Models is typed as an IList of RtModel and, like Model, has no setter here.
            var info1 = new JsonPropertyInfoValues<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.RtModelParameters)obj).Models,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Models",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters).GetProperty("Models", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder:null, returnType:typeof(global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>), types:global::System.Array.Empty<global::System.Type>(), modifiers:null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            // VariableIndex is a plain non-virtual int array property, likewise without a setter.
            var info2 = new JsonPropertyInfoValues<int[]>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.RtModelParameters)obj).VariableIndex,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VariableIndex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters).GetProperty("VariableIndex", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder:null, returnType:typeof(int[]), types:global::System.Array.Empty<global::System.Type>(), modifiers:null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            // VariableNames follows the same pattern as VariableIndex, with string elements.
            var info3 = new JsonPropertyInfoValues<string[]>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.RtModelParameters)obj).VariableNames,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VariableNames",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters).GetProperty("VariableNames", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder:null, returnType:typeof(string[]), types:global::System.Array.Empty<global::System.Type>(), modifiers:null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            // VariableCount is an int, so the property metadata uses int directly and the handler
            // writes it with WriteNumber.
            var info4 = new JsonPropertyInfoValues<int>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.RtModelParameters)obj).VariableCount,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VariableCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters).GetProperty("VariableCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder:null, returnType:typeof(int), types:global::System.Array.Empty<global::System.Type>(), modifiers:null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            // The returned array goes back through the PropertyMetadataInitializer lambda in
            // Create_RtModelParameters.
            return properties;
        }
        /// <summary>
        /// Writes parameters by hand. Null becomes JSON null; otherwise Model, Models,
        /// VariableIndex, VariableNames and VariableCount are written in that order, and each
        /// nested value goes through its own handler.
        /// </summary>
        private void RtModelParametersSerializeHandler(Utf8JsonWriter writer, global::Jallavia.Breeze.Api.RealTime.RtModelParameters value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Model);
            RtModelSerializeHandler(writer, value.Model);
            writer.WritePropertyName(PropName_Models);
            IListRtModelSerializeHandler(writer, value.Models);
            writer.WritePropertyName(PropName_VariableIndex);
            Int32ArraySerializeHandler(writer, value.VariableIndex);
            writer.WritePropertyName(PropName_VariableNames);
            StringArraySerializeHandler(writer, value.VariableNames);
            // VariableCount is written from the property as it stands, without comparing it to the
            // length of VariableIndex or VariableNames.
            writer.WriteNumber(PropName_VariableCount, value.VariableCount);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Cached lookup for RtModel metadata, using the same pattern as the other properties.
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel> RtModel => _RtModel ??= (JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel));

        /// <summary>
        /// Builds object metadata for RtModel with no creator and no constructor metadata, so it
        /// serves writing only. Properties come from RtModelPropInit when first needed.
        /// </summary>
        private JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel> Create_RtModel(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel> objectInfo = new JsonObjectInfoValues<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RtModelPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = RtModelSerializeHandler
                };

                // The type info combines the handler and property initializer;
                // RtModelSerializeHandler is also the handler that
                // RtModelParametersSerializeHandler calls for Model.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Same resolver mark as in the other Create_ methods.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
