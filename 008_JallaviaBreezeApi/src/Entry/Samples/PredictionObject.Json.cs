/*
 * Writes DescriptorTreeNode values as JSON objects through a Utf8JsonWriter and supplies cached
 * JsonTypeInfo metadata for AbstractBreezeFunction. The node handler writes its scalar fields
 * itself. It hands nested values to other handlers: Parent and Root, ChildList, Function, Analyse
 * and Factor. Create_AbstractBreezeFunction builds object metadata whose serialize handler is
 * AbstractBreezeFunctionSerializeHandler, unless a runtime custom converter already supplies the
 * type info.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Executors.Measurements;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.FunctionHandler;
using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Jallavia.Breeze.Api.Entry.Samples;

#nullable disable annotations

public partial class PredictionObjectJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Serialize method for DescriptorTreeNode
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="value">The object to serialize</param>
    private void DescriptorTreeNodeSerializeHandler(Utf8JsonWriter writer, DescriptorTreeNode value)
    {
        /// Null check for the object
        if (value == null)
        {
            // A null node becomes the JSON null literal and nothing else, so the slot after a
            // property name that a caller has already written still holds exactly one value.
            writer.WriteNullValue();
            return;
        }

        // Start of the object
        writer.WriteStartObject();

        {
            /// Type Boolean
            writer.WriteBoolean(PropName_HieararchyClassificationDescriptor, value.HieararchyClassificationDescriptor);
        }
        {
            /// Type String
            writer.WriteString(PropName_Id, value.Id);
        }
        {
            /// Type String
            writer.WriteString(PropName_Alias, value.Alias);
        }
        {
            /// Type String
            writer.WriteString(PropName_AliasOrNodeString, value.AliasOrNodeString);
        }
        // Each nested member writes its property name here and then leaves the value to another
        // handler, which must write exactly one JSON value, null included, or the writer's object
        // state goes wrong.
        writer.WritePropertyName(PropName_Parent);
        FunctionTreeNodeSerializeHandler(writer, value.Parent);
        writer.WritePropertyName(PropName_ChildList);
        IListFunctionTreeNodeSerializeHandler(writer, value.ChildList);
        // Function is declared as the abstract base type, so the value goes through the base
        // type's handler rather than being written inline here.
        writer.WritePropertyName(PropName_Function);
        // Polimorphic serialize object must be delegated to the appropriate serialize method
        AbstractBreezeFunctionSerializeHandler(writer, value.Function);

        {
            /// Type int
            writer.WriteNumber(PropName_Index, value.Index);
        }
        {
            /// Type Boolean
            writer.WriteBoolean(PropName_Enabled, value.Enabled);
        }
        // Analyse and Factor are written in full as nested objects, and their uid strings are also
        // written separately right after them.
        writer.WritePropertyName(PropName_Analyse);
        AnalyseSerializeHandler(writer, value.Analyse);

        {
            /// Type String
            writer.WriteString(PropName_AnalyseUid, value.AnalyseUid);
        }
        {
            /// Type String
            writer.WriteString(PropName_AnalyseUidForHandler, value.AnalyseUidForHandler);
        }
        writer.WritePropertyName(PropName_Factor);
        FactorSerializeHandler(writer, value.Factor);

        {
            /// Type String
            writer.WriteString(PropName_FactorUid, value.FactorUid);
        }
        {
            /// Type Boolean
            writer.WriteBoolean(PropName_HasResult, value.HasResult);
        }
        {
            /// Type Boolean
            writer.WriteBoolean(PropName_HasSegmentation, value.HasSegmentation);
        }
        // Root uses the same handler as Parent, so both come out in the same nested-node shape.
        writer.WritePropertyName(PropName_Root);
        FunctionTreeNodeSerializeHandler(writer, value.Root);

        {
            /// Type int
            writer.WriteNumber(PropName_ChildCount, ((ObjectWithChildren<FunctionTreeNode>)value).ChildCount);
        }

        // End of the object
        writer.WriteEndObject();
    }

    /// <summary>
    /// The first read looks the info up in Options and stores it in _AbstractBreezeFunction, and
    /// later reads return that cached object; because of ??=, a null result is looked up again on
    /// the next read.
    /// </summary>
    public JsonTypeInfo<AbstractBreezeFunction> AbstractBreezeFunction
    {
        get => _AbstractBreezeFunction ??= (JsonTypeInfo<AbstractBreezeFunction>)Options.GetTypeInfo(typeof(AbstractBreezeFunction));
    }

    /// <summary>
    /// Defines a hookup of the JsonTypeInfo for type «AbstractBreezeFunction»
    /// </summary>
    private JsonTypeInfo<AbstractBreezeFunction> Create_AbstractBreezeFunction(JsonSerializerOptions options)
    {
        // When a runtime custom converter supplies type info for AbstractBreezeFunction in these
        // options, that info is used as is and no object metadata is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<AbstractBreezeFunction>(options, out JsonTypeInfo<AbstractBreezeFunction> jsonTypeInfo))
        {
            // With no object creator of either kind, this metadata gives no way to construct
            // instances, and property metadata comes from AbstractBreezeFunctionPropInit only when
            // it is first needed.
            JsonObjectInfoValues<AbstractBreezeFunction> objectInfo = new JsonObjectInfoValues<AbstractBreezeFunction>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => AbstractBreezeFunctionPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = null,
                SerializeHandler = AbstractBreezeFunctionSerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // A null NumberHandling sets no type-level number handling for this type.
            jsonTypeInfo.NumberHandling = null;
        }

        // Both the converter path and the built path mark this context as the resolver the info
        // came from.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
