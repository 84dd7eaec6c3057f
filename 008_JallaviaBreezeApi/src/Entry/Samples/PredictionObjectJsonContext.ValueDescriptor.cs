/*
 * Supplies System.Text.Json metadata and direct-writing serialize handlers for a function tree
 * node, ValueDescriptor, CommentList with its nested Comment, and Group, inside a
 * JsonSerializerContext partial. Each public JsonTypeInfo property fetches its type info once
 * through Options.GetTypeInfo and caches it in a backing field. The Create_ methods build that
 * type info: they first defer to a custom converter registered on the options, otherwise they
 * assemble object info from a PropInit property array, an optional constructor-parameter array and
 * a serialize handler. The serialize handlers write properties straight to a Utf8JsonWriter using
 * the shared PropName_ names, and hand nested objects to the other types' handlers.
 */
using Jallavia.Breeze.Api.Data.Lock;
using Jallavia.Breeze.Api.Entry.Workflows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using YamlDotNet.Serialization;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    public partial class PredictionObjectJsonContext : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes one FunctionTreeNode as a JSON object in a fixed property order; nested child
        /// list, function, analyse and factor values are written by their own handlers, so their
        /// null handling and shape come from those methods.
        /// </summary>
        private void FunctionTreeNodeSerializeHandler(System.Text.Json.Utf8JsonWriter writer, Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode? value)
        {
            // A null node becomes the JSON literal null rather than an object, so callers writing
            // a property name first still produce valid JSON.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

                writer.WriteStartObject();
                writer.WriteString(PropName_Alias, value.Alias);
                writer.WriteString(PropName_AliasOrNodeString, value.AliasOrNodeString);
                // Parent is written as JSON null: the parent's child list already contains this
                // node, so writing the parent object here would loop back to this node.
                writer.WriteNull(PropName_Parent);
                // The property name is written here and the value by the list handler, which must
                // write exactly one JSON value (array or null) to keep the writer's state valid.
                writer.WritePropertyName(PropName_ChildList);
                    this.IListFunctionTreeNodeSerializeHandler(writer, value.ChildList);
                // Function is typed by its abstract base, so whatever the abstract handler writes
                // is the only shape the function gets in this output.
                writer.WritePropertyName(PropName_Function);
                    this.AbstractBreezeFunctionSerializeHandler(writer, value.Function);
                writer.WriteNumber(PropName_Index, value.Index);
                writer.WriteBoolean(PropName_Enabled, value.Enabled);
                // Both the Analyse object and its AnalyseUid strings are written, so the
                // identifier appears even when the object handler writes null.
                writer.WritePropertyName(PropName_Analyse);
                    this.AnalyseSerializeHandler(writer, value.Analyse);
                writer.WriteString(PropName_AnalyseUid, value.AnalyseUid);
                writer.WriteString(PropName_AnalyseUidForHandler, value.AnalyseUidForHandler);
                // Factor follows the same pattern as Analyse: the full object through its handler,
                // then FactorUid as a plain string.
                writer.WritePropertyName(PropName_Factor);
                    this.FactorSerializeHandler(writer, value.Factor);
                writer.WriteString(PropName_FactorUid, value.FactorUid);
                writer.WriteBoolean(PropName_HasResult, value.HasResult);
                writer.WriteBoolean(PropName_HasSegmentation, value.HasSegmentation);
                // Root is written as JSON null for the same reason as Parent: the root's children
                // lead back to this node. The property is still present as "Root": null.
                writer.WriteNull(PropName_Root);
                // ChildCount is read through the ObjectWithChildren view of the node, so the count
                // written is whatever that type reports, not a recount of the ChildList written
                // above.
                writer.WriteNumber(PropName_ChildCount, ((ObjectWithChildren<Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>)value).ChildCount);

            // Closes the object opened after the null check; every path that passed the check must
            // reach this call or the writer is left with an unclosed object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lazily resolves and caches the ValueDescriptor type info; with ??= the lookup through
        /// Options runs only while the cached field is still null.
        /// </summary>
        public JsonTypeInfo<Workflow.ValueDescriptor> ValueDescriptor
        {
            get => _ValueDescriptor ??= (JsonTypeInfo<Workflow.ValueDescriptor>)Options.GetTypeInfo(typeof(Workflow.ValueDescriptor));
        }

        /// <summary>
        /// Builds ValueDescriptor metadata; the type has no parameterless creator, so reading JSON
        /// must go through the three-argument constructor described below.
        /// </summary>
        private JsonTypeInfo<Workflow.ValueDescriptor> Create_ValueDescriptor(JsonSerializerOptions options)
        {
            // If the options hold a custom converter for ValueDescriptor, that converter's type
            // info is used as is and none of the metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Workflow.ValueDescriptor>(options, out JsonTypeInfo<Workflow.ValueDescriptor> jsonTypeInfo))
            {
                // ObjectCreator is left unset and the parameterized creator casts args[0], args[1]
                // and args[2] to string, string and float, so the argument order must match the
                // Position values in ValueDescriptorCtorParamInit.
                JsonObjectInfoValues<Workflow.ValueDescriptor> objectInfo = new JsonObjectInfoValues<Workflow.ValueDescriptor>()
                {
                    ObjectCreator = default,
                    ObjectWithParameterizedConstructorCreator = static args => new Workflow.ValueDescriptor((string)args[0], (string)args[1], (float)args[2]),
                    PropertyMetadataInitializer = _ => ValueDescriptorPropInit(options),
                    ConstructorParameterMetadataInitializer = ValueDescriptorCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(Workflow.ValueDescriptor).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(string), typeof(string), typeof(float)}, null),
                    SerializeHandler = ValueDescriptorSerializeHandler
                };

                // The property and constructor initializers are passed as delegates here and run
                // only when the metadata is first configured, not at this call.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Workflow.ValueDescriptor>(options, objectInfo);
                // Default number handling means Value is read and written as a plain JSON number,
                // with no quoted-string form.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set on both paths, including the custom-converter one, so every returned type info
            // records this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns the seven properties in the order they are serialized: Value from
        /// ValueDescriptor itself, then six inherited from Workflow.Descriptor, so the array size
        /// and indices must change together.
        /// </summary>
        private static JsonPropertyInfo[] ValueDescriptorPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[7];

            // Value is the only property declared on ValueDescriptor; its getter and setter cast
            // the object to ValueDescriptor directly.
            var info0 = new JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Workflow.ValueDescriptor),
                Converter = default,
                Getter = static obj => ((Workflow.ValueDescriptor)obj).Value,
                Setter = static (obj, value) => ((Workflow.ValueDescriptor)obj).Value = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Workflow.ValueDescriptor).GetProperty("Value", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Each CreatePropertyInfo call turns one values record into a JsonPropertyInfo bound
            // to the same options passed to the Create_ method.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<float>(options, info0);

            // Name is declared on the base Workflow.Descriptor, so the getter and setter cast to
            // that type; the setter uses value! and so passes a JSON null straight through to the
            // property.
            var info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Workflow.Descriptor),
                Converter = default,
                Getter = static obj => ((Workflow.Descriptor)obj).Name,
                Setter = static (obj, value) => ((Workflow.Descriptor)obj).Name = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Workflow.Descriptor).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Name also matches the name constructor parameter, so when reading, its value can
            // arrive through the constructor rather than this setter.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);

            // Id has a setter but no matching constructor parameter, so on reading it can only be
            // assigned after the object is constructed.
            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Workflow.Descriptor),
                Converter = default,
                Getter = static obj => ((Workflow.Descriptor)obj).Id,
                Setter = static (obj, value) => ((Workflow.Descriptor)obj).Id = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Workflow.Descriptor).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Workflow.Descriptor),
                Converter = default,
                Getter = static obj => ((Workflow.Descriptor)obj).AnalysisId,
                Setter = static (obj, value) => ((Workflow.Descriptor)obj).AnalysisId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AnalysisId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Workflow.Descriptor).GetProperty("AnalysisId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

            // Result has no setter here, so it is written on serialization but nothing in this
            // metadata assigns it when reading JSON.
            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Workflow.Descriptor),
                Converter = default,
                Getter = static obj => ((Workflow.Descriptor)obj).Result,
                Setter = default,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Result",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Workflow.Descriptor).GetProperty("Result", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            // Thumbnail, like Result, is getter-only in this metadata: it is emitted as a boolean
            // and is not assigned during deserialization.
            var info5 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Workflow.Descriptor),
                Converter = default,
                Getter = static obj => ((Workflow.Descriptor)obj).Thumbnail,
                Setter = default,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Thumbnail",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Workflow.Descriptor).GetProperty("Thumbnail", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

            // FactorId is a getter-only string; it is written from the current instance and not
            // assigned when reading.
            var info6 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Workflow.Descriptor),
                Converter = default,
                Getter = static obj => ((Workflow.Descriptor)obj).FactorId,
                Setter = default,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FactorId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Workflow.Descriptor).GetProperty("FactorId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info6);

            return properties;
        }

        /// <summary>
        /// Fast-path writer for ValueDescriptor; it writes the same seven properties as
        /// ValueDescriptorPropInit in the same order, so a property added to one must be added to
        /// the other.
        /// </summary>
        private void ValueDescriptorSerializeHandler(System.Text.Json.Utf8JsonWriter writer, Workflow.ValueDescriptor? value)
        {
            // A null descriptor is emitted as JSON null and no object is started.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

                writer.WriteStartObject();
                // Value is a float and is written with WriteNumber, for example 0.5f becomes the
                // JSON number 0.5.
                writer.WriteNumber(PropName_Value, value.Value);
                writer.WriteString(PropName_Name, value.Name);
                writer.WriteString(PropName_Id, value.Id);
                writer.WriteString(PropName_AnalysisId, value.AnalysisId);
                writer.WriteBoolean(PropName_Result, value.Result);
                writer.WriteBoolean(PropName_Thumbnail, value.Thumbnail);
                writer.WriteString(PropName_FactorId, value.FactorId);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the three constructor parameters in call order; Position 0, 1 and 2 correspond
        /// to args[0], args[1] and args[2] in the parameterized creator.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ValueDescriptorCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]{
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // The name and analysisId parameters pair with the Name and AnalysisId properties,
                // and their values during reading are taken from those JSON properties.
                Name = "name",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "analysisId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // value is a non-nullable float, unlike the two string parameters, which are
                // marked nullable.
                Name = "value",
                ParameterType = typeof(float),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            };
        }

        /// <summary>
        /// Lazily resolves and caches the CommentList type info through Options, using the same ??=
        /// pattern as the other accessors.
        /// </summary>
        public JsonTypeInfo<Jallavia.Breeze.Api.Entry.Workflows.CommentList> CommentList
        {
            get => _CommentList ??= (JsonTypeInfo<Jallavia.Breeze.Api.Entry.Workflows.CommentList>)Options.GetTypeInfo(typeof(Jallavia.Breeze.Api.Entry.Workflows.CommentList));
        }

        /// <summary>
        /// Builds CommentList metadata; unlike ValueDescriptor it has a parameterless creator, so
        /// reading starts with new CommentList() and no constructor parameters are described.
        /// </summary>
        private JsonTypeInfo<Jallavia.Breeze.Api.Entry.Workflows.CommentList> Create_CommentList(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Jallavia.Breeze.Api.Entry.Workflows.CommentList>(options, out JsonTypeInfo<Jallavia.Breeze.Api.Entry.Workflows.CommentList> jsonTypeInfo))
            {
                // ConstructorAttributeProviderFactory looks up the public or non-public
                // parameterless instance constructor by an empty parameter-type array.
                JsonObjectInfoValues<Jallavia.Breeze.Api.Entry.Workflows.CommentList> objectInfo = new JsonObjectInfoValues<Jallavia.Breeze.Api.Entry.Workflows.CommentList>()
                {
                    ObjectCreator = static () => new Jallavia.Breeze.Api.Entry.Workflows.CommentList(),
                    ObjectWithParameterizedConstructorCreator = default,
                    PropertyMetadataInitializer = _ => CommentListPropInit(options),
                    ConstructorParameterMetadataInitializer = default,
                    ConstructorAttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Workflows.CommentList).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = CommentListSerializeHandler
                };

                // Reached only when no custom converter for CommentList is registered on the
                // options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Jallavia.Breeze.Api.Entry.Workflows.CommentList>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns a single entry for Comments, which is a field rather than a property, hence
        /// IsProperty = false and GetField in the attribute provider.
        /// </summary>
        private static JsonPropertyInfo[] CommentListPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[1];

            // Comments has a getter but no setter in this metadata, so the list instance itself is
            // never replaced while reading.
            var info0 = new JsonPropertyInfoValues<List<Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment>>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Jallavia.Breeze.Api.Entry.Workflows.CommentList),
                Converter = default,
                Getter = static obj => ((Jallavia.Breeze.Api.Entry.Workflows.CommentList)obj).Comments,
                Setter = default,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Comments",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Workflows.CommentList).GetField("Comments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<List<Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment>>(options, info0);

            return properties;
        }

        /// <summary>
        /// Fast-path writer used for CommentList when its type info is serialized through this
        /// context.
        /// </summary>
        private void CommentListSerializeHandler(System.Text.Json.Utf8JsonWriter writer, Jallavia.Breeze.Api.Entry.Workflows.CommentList? value)
        {
            // Null lists are written as JSON null with no object started.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

                writer.WriteStartObject();

            writer.WriteEndObject();
        }

        /// <summary>
        /// Lazily resolves and caches the type info for the nested Comment type.
        /// </summary>
        public JsonTypeInfo<Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment> Comment
        {
            get => _Comment ??= (JsonTypeInfo<Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment>)Options.GetTypeInfo(typeof(Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment));
        }

        /// <summary>
        /// Comment metadata supplies no object creator and no constructor information, so this type
        /// info has nothing to construct a Comment with when reading JSON.
        /// </summary>
        private JsonTypeInfo<Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment> Create_Comment(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment>(options, out JsonTypeInfo<Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment> jsonTypeInfo))
            {
                // Only the property initializer and the serialize handler are provided; all
                // creation-related members are left at their defaults.
                JsonObjectInfoValues<Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment> objectInfo = new JsonObjectInfoValues<Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment>()
                {
                    ObjectCreator = default,
                    ObjectWithParameterizedConstructorCreator = default,
                    PropertyMetadataInitializer = _ => CommentPropInit(options),
                    ConstructorParameterMetadataInitializer = default,
                    ConstructorAttributeProviderFactory = default,
                    SerializeHandler = CommentSerializeHandler
                };

                // As with the other types, this runs only when the options carry no custom
                // converter for Comment.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns the three string fields TextContent, CreatedDate and CreatedBy, each with a
        /// getter and no setter.
        /// </summary>
        private static JsonPropertyInfo[] CommentPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            // Each field uses GetField in its attribute provider because the members are fields;
            // CreatedDate is carried as a string, not a date type.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment),
                Converter = default,
                Getter = static obj => ((Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment)obj).TextContent,
                Setter = default,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TextContent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment).GetField("TextContent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment),
                Converter = default,
                Getter = static obj => ((Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment)obj).CreatedDate,
                Setter = default,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CreatedDate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment).GetField("CreatedDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment),
                Converter = default,
                Getter = static obj => ((Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment)obj).CreatedBy,
                Setter = default,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CreatedBy",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment).GetField("CreatedBy", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            return properties;
        }

        /// <summary>
        /// Fast-path writer used for Comment when its type info is serialized through this context;
        /// a null comment becomes JSON null.
        /// </summary>
        private void CommentSerializeHandler(System.Text.Json.Utf8JsonWriter writer, Jallavia.Breeze.Api.Entry.Workflows.CommentList.Comment? value)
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
        /// Lazily resolves and caches the Group type info through Options; after the first access
        /// the cached value in _Group is returned.
        /// </summary>
        public JsonTypeInfo<Jallavia.Breeze.Api.Entry.Workflows.Group> Group
        {
            get => _Group ??= (JsonTypeInfo<Jallavia.Breeze.Api.Entry.Workflows.Group>)Options.GetTypeInfo(typeof(Jallavia.Breeze.Api.Entry.Workflows.Group));
        }
    }
}
