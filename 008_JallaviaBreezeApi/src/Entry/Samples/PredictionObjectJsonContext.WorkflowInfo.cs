/*
 * Writes a workflow-info object as JSON by hand through a System.Text.Json source-generation
 * context, and supplies cached metadata for FloatFrame. The workflow handler writes one property
 * after another in a fixed order. Each nested value is handed to a sibling handler on this partial
 * class, or to JsonSerializer.Serialize with one of the context's type-info properties, so the
 * output's property order is exactly the order of the writes. FloatFrame metadata is fetched once
 * through Options and kept in a field. Create_FloatFrame builds that metadata unless a runtime
 * converter takes precedence.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Jallavia.Breeze.Api.Entry.Measurements;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    public partial class PredictionObjectJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Emits every WorkflowInfo property as a JSON object, with no property skipped for null or
        /// default values, so each object always carries the full set of names.
        /// </summary>
        private void WorkflowInfoSerializeHandler(Utf8JsonWriter writer, Workflows.WorkflowInfo value)
        {
            // A null workflow becomes the JSON literal null rather than an empty object, so
            // readers must accept null at this position.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Each WritePropertyName below must be followed by exactly one value written by the
            // called handler. A handler that writes nothing or several values would leave the
            // object malformed.
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_FrameCounts);
            Int32ArraySerializeHandler(writer, value.FrameCounts);
            writer.WriteBoolean(PropName_Crop, value.Crop);
            writer.WritePropertyName(PropName_FieldOfView);
            FieldOfViewSerializeHandler(writer, value.FieldOfView);
            writer.WritePropertyName(PropName_LineWidth);
            LineWidthSerializeHandler(writer, value.LineWidth);
            writer.WritePropertyName(PropName_BandCount);
            BandCountSerializeHandler(writer, value.BandCount);
            writer.WritePropertyName(PropName_BandNames);
            BandNamesSerializeHandler(writer, value.BandNames);
            writer.WritePropertyName(PropName_ImageOption);
            // ImageOption goes through the context's ImageOption metadata instead of a direct
            // handler, so any converter attached to that metadata decides its JSON form.
            JsonSerializer.Serialize(writer, value.ImageOption, ImageOption);
            writer.WritePropertyName(PropName_RgbBands);
            RgbBandsSerializeHandler(writer, value.RgbBands);
            writer.WritePropertyName(PropName_OptimizerRgbBands);
            // OptimizerRgbBands reuses the RgbBands handler, so both properties share the same
            // JSON shape.
            RgbBandsSerializeHandler(writer, value.OptimizerRgbBands);
            writer.WritePropertyName(PropName_MaxSignal);
            MaxSignalSerializeHandler(writer, value.MaxSignal);
            writer.WriteBoolean(PropName_IncludeAllBands, value.IncludeAllBands);
            writer.WritePropertyName(PropName_ReferenceType);
            // The enum's text or number form comes from the ReferenceTypeEnum metadata and its
            // converter, not from this method.
            JsonSerializer.Serialize(writer, value.ReferenceType, ReferenceTypeEnum);
            writer.WriteBoolean(PropName_SaveRaw, value.SaveRaw);
            writer.WriteBoolean(PropName_CalcRoot, value.CalcRoot);
            writer.WriteBoolean(PropName_CallActions, value.CallActions);
            // Utf8JsonWriter writes a JSON null here when Source is null, and likewise for
            // RuntimeVersion below.
            writer.WriteString(PropName_Source, value.Source);
            writer.WriteBoolean(PropName_LiveAverage, value.LiveAverage);
            writer.WritePropertyName(PropName_Camera);
            ICameraSerializeHandler(writer, value.Camera);
            writer.WritePropertyName(PropName_Motors);
            InitializedMotorsSerializeHandler(writer, value.Motors);
            writer.WritePropertyName(PropName_Command);
            LoadWorkflowCommandSerializeHandler(writer, value.Command);
            writer.WritePropertyName(PropName_Measurements);
            ListMeasurementSerializeHandler(writer, value.Measurements);
            writer.WriteNumber(PropName_BaseLineOffset, value.BaseLineOffset);
            writer.WriteNumber(PropName_NumberOfThreads, value.NumberOfThreads);
            writer.WriteNumber(PropName_EvaluateWorkerQueueCapacity, value.EvaluateWorkerQueueCapacity);
            writer.WritePropertyName(PropName_TemperatureAdjustment);
            // TemperatureAdjustment is a two-dimensional float array, written through the
            // SingleArray2D metadata.
            JsonSerializer.Serialize(writer, value.TemperatureAdjustment, SingleArray2D);
            writer.WriteNumber(PropName_TemperatureDiff, value.TemperatureDiff);
            writer.WritePropertyName(PropName_ConvertTo);
            JsonSerializer.Serialize(writer, value.ConvertTo, ReferenceConvertTo);
            writer.WriteBoolean(PropName_XRayData, value.XRayData);
            writer.WritePropertyName(PropName_MaxValueForVisualization);
            MaxValueForVisualizationSerializeHandler(writer, value.MaxValueForVisualization);
            writer.WritePropertyName(PropName_PreProcessModule);
            IRtModuleSerializeHandler(writer, value.PreProcessModule);
            writer.WriteBoolean(PropName_DynCalEnable, value.DynCalEnable);
            writer.WriteNumber(PropName_DynCalLines, value.DynCalLines);
            writer.WriteNumber(PropName_DynCalThreshold, value.DynCalThreshold);
            writer.WriteNumber(PropName_DynCalNbBlockSaved, value.DynCalNbBlockSaved);
            writer.WriteBoolean(PropName_UseHardwareAcceleration, value.UseHardwareAcceleration);
            writer.WriteString(PropName_RuntimeVersion, value.RuntimeVersion);
            writer.WriteBoolean(PropName_SaveOnnxInputImages, value.SaveOnnxInputImages);
            writer.WriteBoolean(PropName_UseReferences, value.UseReferences);
            writer.WriteBoolean(PropName_FrameCountContinuously, value.FrameCountContinuously);
            writer.WriteBoolean(PropName_OnlyHolders, value.OnlyHolders);
            writer.WriteNumber(PropName_CameraId, value.CameraId);
            writer.WritePropertyName(PropName_AnalyseTree);
            AnalyseTreeSerializeHandler(writer, value.AnalyseTree);
            writer.WriteBoolean(PropName_UseAnalyseTree, value.UseAnalyseTree);
            writer.WriteBoolean(PropName_CloneAnalyseTree, value.CloneAnalyseTree);
            writer.WriteBoolean(PropName_ForceMeasurementEnd, value.ForceMeasurementEnd);
            writer.WriteBoolean(PropName_IsApplyChanges, value.IsApplyChanges);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The first read asks Options for the metadata and stores it in _FloatFrame. Later reads
        /// return the stored instance without another lookup. The cast expects Options to return
        /// metadata typed for FloatFrame.
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.Frames.FloatFrame> FloatFrame
        {
            get
            {
                return _FloatFrame ?? 
                       (_FloatFrame = (JsonTypeInfo<global::Jallavia.Breeze.Api.Frames.FloatFrame>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Frames.FloatFrame)));
            }
        }

        private JsonTypeInfo<global::Jallavia.Breeze.Api.Frames.FloatFrame> Create_FloatFrame(JsonSerializerOptions options)
        {
            // When the options carry a runtime custom converter for FloatFrame, the metadata from
            // that converter is used and the object description below is never built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Frames.FloatFrame>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.Frames.FloatFrame> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Jallavia.Breeze.Api.Frames.FloatFrame> objectInfo = new JsonObjectInfoValues<global::Jallavia.Breeze.Api.Frames.FloatFrame>
                {
                    // Both creators are null, so this metadata offers no way to construct a
                    // FloatFrame. Properties are described lazily through FloatFramePropInit, and
                    // writing goes through FloatFrameSerializeHandler.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FloatFramePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = FloatFrameSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.Frames.FloatFrame>(options, objectInfo);
                // A null NumberHandling sets no type-level override, so the number handling
                // configured on the options applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Runs on both paths, so the converter-based and the built metadata both record this
            // context as their originating resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
