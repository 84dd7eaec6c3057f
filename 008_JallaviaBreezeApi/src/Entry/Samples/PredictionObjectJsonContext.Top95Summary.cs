/*
 * Supplies the JSON writing logic and metadata for Top95Summary and ISpatialObject within the
 * shared PredictionObjectJsonContext. Top95SummarySerializeHandler writes a summary as one JSON
 * object. It hands the nested Summary to DistributionSummarySerializeHandler and writes each
 * statistic under a name held in a PropName_ field. Top95SummaryCtorParamInit lists the three
 * constructor parameters that reading binds JSON values to. ISpatialObject type info is fetched
 * from Options on first use and cached, while Create_ISpatialObject builds that info unless a
 * runtime converter already covers the type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.FrameStatistics;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void Top95SummarySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.Util.FrameStatistics.Top95Summary value)
        {
            // A null summary is written as the JSON literal null rather than as an object.
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartObject();
                // The property name comes first because DistributionSummarySerializeHandler writes
                // only the value that follows it.
                writer.WritePropertyName(PropName_Summary);
                DistributionSummarySerializeHandler(writer, value.Summary);
                // Statistics appear in the output in exactly this order, each as a JSON number.
                writer.WriteNumber(PropName_Min, value.Min);
                writer.WriteNumber(PropName_Mean, value.Mean);
                writer.WriteNumber(PropName_Median, value.Median);
                writer.WriteNumber(PropName_Max, value.Max);
                writer.WriteNumber(PropName_Std, value.Std);
                writer.WriteNumber(PropName_StdError, value.StdError);
                writer.WriteNumber(PropName_SaturatedPixels, value.SaturatedPixels);
                writer.WriteNumber(PropName_TotalSaturated, value.TotalSaturated);
                // Closes the object opened above; without it the output stays inside an unfinished
                // object.
                writer.WriteEndObject();
            }
        }
        /// <summary>
        /// Positions 0 to 2 must follow the constructor's parameter order. None of the parameters
        /// declares a default value, and each array parameter may be null.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] Top95SummaryCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
                {
                    new()
                    {
                        Name = "top95PerColumn",
                        ParameterType = typeof(float[]),
                        Position = 0,
                        HasDefaultValue = false,
                        DefaultValue = null,
                        IsNullable = true
                    },
                    new()
                    {
                        Name = "saturatedPixels",
                        ParameterType = typeof(int[]),
                        Position = 1,
                        HasDefaultValue = false,
                        DefaultValue = null,
                        IsNullable = true
                    },
                    new()
                    {
                        Name = "totalSaturated",
                        ParameterType = typeof(int[]),
                        Position = 2,
                        HasDefaultValue = false,
                        DefaultValue = null,
                        IsNullable = true
                    }
                };

        /// <summary>
        /// The first access stores the result of Options.GetTypeInfo in _ISpatialObject; later
        /// accesses return that cached value.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.ISpatialObject> ISpatialObject
        {
            get => _ISpatialObject ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.ISpatialObject>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.ISpatialObject> Create_ISpatialObject(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A custom converter for ISpatialObject found in the options takes precedence, and
            // object metadata is built here only when none is found.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Util.Image.ISpatialObject>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Image.ISpatialObject> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.Util.Image.ISpatialObject> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.Util.Image.ISpatialObject>
                {
                    // Both creators are null, so this metadata cannot construct an ISpatialObject
                    // when reading; it supports writing through ISpatialObjectSerializeHandler.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (_) => ISpatialObjectPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = this.ISpatialObjectSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.Util.Image.ISpatialObject>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            // This is set on both paths, so type info from a custom converter is also marked as
            // coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
