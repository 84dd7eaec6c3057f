/*
 * Describes three types to System.Text.Json without runtime reflection over their members:
 * RtModuleHolder, AxisPercentages and WorkspacePath. Property descriptors are built into arrays,
 * bound to the caller's JsonSerializerOptions through JsonMetadataServices, and paired with
 * serialize handlers that write each object straight to a Utf8JsonWriter. Nested values are handed
 * to other handlers of the same partial context. AxisPercentages can only be built through its
 * four-argument constructor, so its constructor parameter list and creator delegate must agree
 * position by position. The public JsonTypeInfo properties resolve through Options on first access
 * and cache the result in a backing field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation;
using Jallavia.Breeze.Api.Settings;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the seven RtModuleHolder descriptors from the given options. Index order matches
        /// the order in which RtModuleHolderSerializeHandler writes the members. IncIdxArray is the
        /// only one of the seven with a Setter, so it is the one value this metadata can assign
        /// back onto a holder when reading JSON.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RtModuleHolderPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of descriptors stored below. Adding a member means
            // raising it, or the extra store throws IndexOutOfRangeException.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.RtModuleHolder)obj).Name,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Binds the descriptor values to these particular options. Descriptors built for one
            // options instance belong to that instance.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            // Children holds further RtModuleHolder instances, so the shape is a tree whose nodes
            // use this same metadata.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModuleHolder>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.RtModuleHolder)obj).Children,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Children",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder).GetProperty("Children", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModuleHolder>), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModuleHolder>>(options, info1);

            // Analyse is a separate type with its own metadata and its own handler in this
            // context.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Entry.Analyses.Analyse>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.RtModuleHolder)obj).Analyse,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Analyse",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder).GetProperty("Analyse", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Breeze.Api.Entry.Analyses.Analyse), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Jallavia.Breeze.Api.Entry.Analyses.Analyse>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.RtModuleHolder)obj).Id,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            // Declared as the concrete List<RtBasicVariable>, unlike Children, which is exposed
            // through IList.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Util.Variable.RtBasicVariable>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.RtModuleHolder)obj).RealtimeVariables,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RealtimeVariables",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder).GetProperty("RealtimeVariables", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Util.Variable.RtBasicVariable>), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Util.Variable.RtBasicVariable>>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.RtModuleHolder)obj).IncIdxArray,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.RealTime.RtModuleHolder)obj).IncIdxArray = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IncIdxArray",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder).GetProperty("IncIdxArray", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int[]), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int[]>(options, info5);

            // A plain bool, so the handler writes it with WriteBoolean instead of delegating to
            // another handler.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.RtModuleHolder)obj).IsFixedPool,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsFixedPool",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.RtModuleHolder).GetProperty("IsFixedPool", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);

            // The caller receives all seven entries filled; none of the slots is left null.
            return properties;
        }

        /// <summary>
        /// Writes one holder as a JSON object with a fixed member order: Name, Children, Analyse,
        /// Id, RealtimeVariables, IncIdxArray, IsFixedPool. Names come from the PropName_ fields,
        /// so the options' naming policy is not consulted on this path.
        /// </summary>
        private void RtModuleHolderSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.RealTime.RtModuleHolder value)
        {
            // A null holder becomes the JSON literal null with no braces, and the method returns
            // before touching any member.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // WriteString writes the name and the value together, and a null Name comes out as
            // JSON null.
            writer.WriteString(PropName_Name, value.Name);
            // The name is written on its own, and the next call must write exactly one value.
            // Otherwise the writer is left after a dangling name, which a validating writer
            // rejects.
            writer.WritePropertyName(PropName_Children);
            // The children list is written by its own handler, which also decides what a null list
            // produces.
            IListRtModuleHolderSerializeHandler(writer, value.Children);
            writer.WritePropertyName(PropName_Analyse);
            // Delegates the Analyse value to its handler, which receives whatever the property
            // holds, including null.
            AnalyseSerializeHandler(writer, value.Analyse);
            // Id is written after Analyse, not next to Name, because the order here follows the
            // descriptor order.
            writer.WriteString(PropName_Id, value.Id);
            writer.WritePropertyName(PropName_RealtimeVariables);
            // RealtimeVariables goes through the List handler, the same pattern as Children.
            ListRtBasicVariableSerializeHandler(writer, value.RealtimeVariables);
            writer.WritePropertyName(PropName_IncIdxArray);
            // IncIdxArray is written through the shared int array handler.
            Int32ArraySerializeHandler(writer, value.IncIdxArray);
            writer.WriteBoolean(PropName_IsFixedPool, value.IsFixedPool);
            // Closes the object opened above. Every early path has already returned, so start and
            // end always pair.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns the AxisPercentages metadata. The first read resolves it through
        /// Options.GetTypeInfo and stores it in _AxisPercentages, and later reads return the stored
        /// instance. The cast assumes Options hands back the generic JsonTypeInfo for exactly this
        /// type.
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages> AxisPercentages
        {
            get
            {
                return _AxisPercentages ?? (_AxisPercentages = (JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages)));
            }
        }

        /// <summary>
        /// Produces AxisPercentages metadata for the given options. If the options carry a
        /// converter for this type, the converter-based info from
        /// TryGetTypeInfoForRuntimeCustomConverter is used as is. Otherwise object metadata is
        /// assembled from the constructor, property and handler delegates below.
        /// </summary>
        private JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages> Create_AxisPercentages(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages>
                {
                    // No parameterless creator is given, so every instance built from JSON goes
                    // through the four-argument constructor.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages((global::System.Drawing.PointF)args[0], (double)args[1], (global::System.Drawing.Point)args[2], (global::System.Drawing.Point)args[3]),
                    PropertyMetadataInitializer = _ => AxisPercentagesPropInit(options),
                    ConstructorParameterMetadataInitializer = AxisPercentagesCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::System.Drawing.PointF), typeof(double), typeof(global::System.Drawing.Point), typeof(global::System.Drawing.Point)}, null),
                    SerializeHandler = AxisPercentagesSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages>(options, objectInfo);
                // A null NumberHandling leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so the returned info always records this context as its
            // resolver, including when a custom converter was found.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds four descriptors for AxisPercentages. Every one of them has a setter that throws,
        /// because the properties are init-only. Values from JSON reach the object only through
        /// constructor parameters, which are matched to these properties by name.
        /// </summary>
        private static JsonPropertyInfo[] AxisPercentagesPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];

            // MC is a PointF, a value type, so it can never be null when read or written.
            var info0 = new JsonPropertyInfoValues<global::System.Drawing.PointF>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages)obj).MC,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MC",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages).GetProperty("MC", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Drawing.PointF), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Stored at index 0, in line with MC's position in the constructor and in the write
            // order.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Drawing.PointF>(options, info0);

            // Rad is a double. It is written as a plain JSON number rather than through a nested
            // handler.
            var info1 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages)obj).Rad,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Rad",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages).GetProperty("Rad", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Index 1 in the descriptor array, matching the constructor position of Rad.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<double>(options, info1);

            // StartPoint and EndPoint share the Point type and therefore share
            // PointSerializeHandler when written.
            var info2 = new JsonPropertyInfoValues<global::System.Drawing.Point>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages)obj).StartPoint,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StartPoint",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages).GetProperty("StartPoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Drawing.Point), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Stored at index 2; the descriptor order mirrors the constructor order.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Drawing.Point>(options, info2);

            var info3 = new JsonPropertyInfoValues<global::System.Drawing.Point>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages)obj).EndPoint,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EndPoint",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages).GetProperty("EndPoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Drawing.Point), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Fills the final slot, so all four entries are set before the array is returned.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Drawing.Point>(options, info3);

            // The caller gets the four descriptors in the order MC, Rad, StartPoint, EndPoint.
            return properties;
        }

        /// <summary>
        /// Writes an AxisPercentages as an object with MC, Rad, StartPoint and EndPoint in that
        /// order, taking names from the PropName_ fields.
        /// </summary>
        private void AxisPercentagesSerializeHandler(Utf8JsonWriter writer, global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages value)
        {
            // A null value becomes the JSON literal null, and no object is opened.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_MC);
            // MC is written by the PointF handler, right after its name, as that name's single
            // value.
            PointFSerializeHandler(writer, value.MC);
            // Writes the double directly. For example, Rad 0.5 appears as the number 0.5.
            // Utf8JsonWriter rejects NaN and infinity here with an ArgumentException.
            writer.WriteNumber(PropName_Rad, value.Rad);
            writer.WritePropertyName(PropName_StartPoint);
            // StartPoint and EndPoint both pass through PointSerializeHandler, so they share one
            // JSON shape.
            PointSerializeHandler(writer, value.StartPoint);
            writer.WritePropertyName(PropName_EndPoint);
            PointSerializeHandler(writer, value.EndPoint);
            // Closes the object opened after the null check.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the constructor parameters in positional order. Position must match the args index
        /// unboxed in the creator delegate, and Name must match a property name so JSON members
        /// bind to the right parameter. All four are value types, which is why IsNullable is false
        /// and no default values are declared.
        /// </summary>
        private static JsonParameterInfoValues[] AxisPercentagesCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Named like the MC property so the property's JSON value is routed to this
                // parameter.
                Name = "MC",
                ParameterType = typeof(global::System.Drawing.PointF),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Rad",
                ParameterType = typeof(double),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "StartPoint",
                ParameterType = typeof(global::System.Drawing.Point),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "EndPoint",
                ParameterType = typeof(global::System.Drawing.Point),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Returns WorkspacePath metadata. It is resolved through Options.GetTypeInfo on the first
        /// read and then cached in _WorkspacePath.
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.Settings.WorkspacePath> WorkspacePath
        {
            get
            {
                // The null-coalescing assignment stores the resolved info, so GetTypeInfo is not
                // called again once _WorkspacePath holds a value.
                return _WorkspacePath ?? (_WorkspacePath = (JsonTypeInfo<global::Jallavia.Breeze.Api.Settings.WorkspacePath>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Settings.WorkspacePath)));
            }
        }
    }
}
