/*
 * Supplies hand-written source-generation metadata for System.Text.Json: a writer for the event
 * settings type, constructor parameter descriptions for it, and lazily created type info for
 * Sample. The Sample getter resolves through Options, and Create_Sample builds that metadata from
 * the property initializer and serialize handler.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    /// <summary>
    /// Provides a source-generated, reflection-free serialization support for PredictionObject
    /// </summary>
    public partial class PredictionObjectJsonContext
    {
        private void PredictionObjectEventSettingsSerializeHandler(Utf8JsonWriter writer, PredictionObject.PredictionObjectEventSettings? value)
        {
            // A null settings instance becomes a JSON null literal rather than an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Both flags are always written, in this fixed order, under the names held in the
            // PropName fields.
            writer.WriteBoolean(PropName_IncludeChildObject, value.IncludeChildObject);
            writer.WriteBoolean(PropName_FlattenEvents, value.FlattenEvents);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Positions 0 and 1 must match the constructor's parameter order, and the defaults are
        /// true and false respectively.
        /// </summary>
        private static JsonParameterInfoValues[] PredictionObjectEventSettingsCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "IncludeChildObject",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = true,
                DefaultValue = true,
                IsNullable = false,
            },
            new()
            {
                Name = "FlattenEvents",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Metadata about the Sample type.
        /// </summary>
        public JsonTypeInfo<Sample> Sample
        {
            // The first read resolves through Options and caches the result in _Sample, so later
            // reads skip the lookup.
            get => _Sample ?? (_Sample = (JsonTypeInfo<Sample>)Options.GetTypeInfo(typeof(Sample)));
        }

        private JsonTypeInfo<Sample> Create_Sample(JsonSerializerOptions options)
        {
            // Type info from a converter registered at runtime takes precedence; object metadata
            // is built only when there is none.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Sample>(options, out JsonTypeInfo<Sample> jsonTypeInfo))
            {
                // No creator delegates are supplied here, so this metadata gives no way to
                // construct a Sample.
                var objectInfo = new JsonObjectInfoValues<Sample>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SamplePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = SampleSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Sample>(options, objectInfo);
                // Null leaves number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both paths, so the returned info is tied to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
