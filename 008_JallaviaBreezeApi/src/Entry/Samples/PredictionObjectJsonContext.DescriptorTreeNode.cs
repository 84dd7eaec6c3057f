/*
 * Supplies System.Text.Json with the property list for DescriptorTreeNode inside the
 * PredictionObjectJsonContext serializer context, which also registers PredictionObject.Dto and
 * the measurement comment types under explicit TypeInfoPropertyName values.
 * DescriptorTreeNodePropInit receives the active JsonSerializerOptions and fills an array of
 * twenty JsonPropertyInfo entries. Each entry is built from a JsonPropertyInfoValues record that
 * holds a typed getter, an optional setter, the declaring type and a lazy reflection lookup. The
 * entries cover the node's own flag and the members it reaches through FunctionTreeNodeWithId,
 * FunctionTreeNode and the generic ObjectWithChildrenAndParent and ObjectWithChildren bases. Array
 * order sets the order in which the serializer writes the properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.StringData;
using Jallavia.Breeze.Api.Entry.Strings;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.Entry.Samples {
    [JsonSerializable(typeof(PredictionObject.Dto))]
    [JsonSerializable(
        typeof(Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment),
        TypeInfoPropertyName = "Measurements_Comment")]
    [JsonSerializable(
        typeof(Jallavia.Breeze.Api.Entry.Measurements.CommentList),
        TypeInfoPropertyName = "Measurements_CommentList")]
    [JsonSerializable(
        typeof(List<Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>),
        TypeInfoPropertyName = "List_Measurements_Comment")]
    public partial class PredictionObjectJsonContext : JsonSerializerContext {
        /// <summary>
        /// Builds the property list that the context uses when it creates the JsonTypeInfo for
        /// DescriptorTreeNode. The same options object is passed to every CreatePropertyInfo call,
        /// so all twenty entries share one naming policy, one converter set and one number
        /// handling. Each call allocates a new array and new entries, so nothing is shared between
        /// two option sets.
        /// </summary>
        private static JsonPropertyInfo[] DescriptorTreeNodePropInit(JsonSerializerOptions options) {
            // The size must equal the highest index used below plus one, here 19 + 1 = 20. A
            // smaller array throws IndexOutOfRangeException at the first store past its end. A
            // larger one leaves null slots after index 19.
            var properties = new JsonPropertyInfo[20];

            // This is the only entry declared on DescriptorTreeNode itself. Setter is null, so a
            // value under this key in JSON input is never assigned to the node. Because Converter
            // and NumberHandling are null, the serializer takes the bool converter and number
            // settings from options. AttributeProviderFactory runs only when the serializer asks
            // for attributes. With DeclaredOnly it finds a property only on the exact type named,
            // and otherwise returns null. This is why each entry names the type that actually
            // declares the member.
            var info0Values = new JsonPropertyInfoValues<bool> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DescriptorTreeNode),
                Converter = null,
                Getter = static obj => ((DescriptorTreeNode)obj).HieararchyClassificationDescriptor,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HieararchyClassificationDescriptor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DescriptorTreeNode)
                    .GetProperty(
                        "HieararchyClassificationDescriptor",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            // JsonPropertyName is null, so the key written comes from PropertyName passed through
            // options.PropertyNamingPolicy. With a camel-case policy the key becomes
            // "hieararchyClassificationDescriptor". With no policy it keeps the spelling given in
            // PropertyName.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info0Values);

            // Id is read through a cast to FunctionTreeNodeWithId, so the object passed to the
            // getter must be that type or a subclass, or the cast throws InvalidCastException.
            // IsVirtual is true, and a call through the cast still dispatches to the most derived
            // override.
            var info1Values = new JsonPropertyInfoValues<string> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(FunctionTreeNodeWithId),
                Converter = null,
                Getter = static obj => ((FunctionTreeNodeWithId)obj).Id,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNodeWithId)
                    .GetProperty(
                        "Id",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            // Index 1 puts Id right after the descriptor flag in the written object.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info1Values);

            // Alias is the first entry with both a getter and a setter, so it round-trips.
            // Serialization reads the string, and deserialization assigns the read string back
            // through the setter lambda.
            var info2Values = new JsonPropertyInfoValues<string> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).Alias,
                Setter = static (obj, value) => ((FunctionTreeNode)obj).Alias = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Alias",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "Alias",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            // CreatePropertyInfo binds this settable entry to the same options as the read-only
            // entries before it.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info2Values);

            // AliasOrNodeString has no setter, so it is output only. Whatever the getter returns
            // is written, and an incoming value under that key is not applied to the node.
            var info3Values = new JsonPropertyInfoValues<string> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).AliasOrNodeString,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AliasOrNodeString",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "AliasOrNodeString",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info3Values);

            // Parent holds a nullable FunctionTreeNode and has a setter. Converter is null, so the
            // nested value is written with whatever contract options resolves for
            // FunctionTreeNode. IgnoreCondition is also null, so a null parent is written as JSON
            // null unless options.DefaultIgnoreCondition drops null values.
            var info4Values = new JsonPropertyInfoValues<FunctionTreeNode?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).Parent,
                Setter = static (obj, value) => ((FunctionTreeNode)obj).Parent = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Parent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "Parent",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            // Index 4 is the first of the two Parent entries in this array. The second one, at
            // index 17, goes through the generic base type.
            properties[4] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info4Values);

            // ChildList is typed IList<FunctionTreeNode>? and has no setter. It is written as a
            // JSON array of nodes, and a null list follows the options' default ignore condition,
            // as Parent does.
            var info5Values = new JsonPropertyInfoValues<IList<FunctionTreeNode>?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).ChildList,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ChildList",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "ChildList",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            // Index 5 is the first of the two ChildList entries. The second one, at index 18,
            // reads the list through ObjectWithChildren<FunctionTreeNode>.
            properties[5] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info5Values);

            // Function is declared as AbstractBreezeFunction. The serializer picks the contract
            // for that declared type, not for the runtime subclass, unless polymorphism is
            // configured for AbstractBreezeFunction. The setter lets a read value replace the
            // node's function.
            var info6Values = new JsonPropertyInfoValues<AbstractBreezeFunction?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).Function,
                Setter = static (obj, value) => ((FunctionTreeNode)obj).Function = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Function",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "Function",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info6Values);

            // Index is an int with a setter, and NumberHandling is null, so options decide how
            // numbers are handled. By default an Index of 3 is written as the JSON number 3. The
            // string "3" is accepted on read only when options allow numbers to be read from
            // strings.
            var info7Values = new JsonPropertyInfoValues<int> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).Index,
                Setter = static (obj, value) => ((FunctionTreeNode)obj).Index = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Index",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "Index",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info7Values);

            // Enabled round-trips as a JSON true or false literal through its setter. With no
            // converter named, the built-in bool converter from options is used.
            var info8Values = new JsonPropertyInfoValues<bool> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).Enabled,
                Setter = static (obj, value) => ((FunctionTreeNode)obj).Enabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Enabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "Enabled",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info8Values);

            // Analyse is nullable and has no setter, so the nested Analyse object is written but
            // never assigned from input. A null value follows the options' default ignore
            // condition.
            var info9Values = new JsonPropertyInfoValues<Analyse?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).Analyse,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Analyse",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "Analyse",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info9Values);

            // AnalyseUid is a getter-only string. It is written under its policy-converted name,
            // and input for it is not applied.
            var info10Values = new JsonPropertyInfoValues<string> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).AnalyseUid,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AnalyseUid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "AnalyseUid",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info10Values);

            // AnalyseUidForHandler is also getter-only. Like the previous entry it reads from the
            // same FunctionTreeNode cast and is write-only in JSON.
            var info11Values = new JsonPropertyInfoValues<string> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).AnalyseUidForHandler,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AnalyseUidForHandler",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "AnalyseUidForHandler",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info11Values);

            // Factor is written with its full namespace because Jallavia.Breeze.Api.Entry.Factors
            // is not among the imported namespaces. The nullable Factor is output only, since
            // Setter is null.
            var info12Values = new JsonPropertyInfoValues<Jallavia.Breeze.Api.Entry.Factors.Factor?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).Factor,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Factor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "Factor",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            properties[12] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info12Values);

            // FactorUid is a read-only string, written alongside Factor and never assigned on
            // read.
            var info13Values = new JsonPropertyInfoValues<string> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).FactorUid,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FactorUid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "FactorUid",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            properties[13] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info13Values);

            // HasResult is a getter-only bool. It appears in the output as true or false and is
            // skipped on input.
            var info14Values = new JsonPropertyInfoValues<bool> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).HasResult,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasResult",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "HasResult",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            properties[14] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info14Values);

            // HasSegmentation works like HasResult: its value is written from the getter, and
            // nothing in JSON can change it through this entry.
            var info15Values = new JsonPropertyInfoValues<bool> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).HasSegmentation,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasSegmentation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "HasSegmentation",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            properties[15] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info15Values);

            // Root is typed as a non-nullable FunctionTreeNode and has no setter. It is written as
            // a nested node with the contract options resolves for that type.
            var info16Values = new JsonPropertyInfoValues<FunctionTreeNode> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((FunctionTreeNode)obj).Root,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Root",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FunctionTreeNode)
                    .GetProperty(
                        "Root",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            // Index 16 closes the run of entries declared on FunctionTreeNode. The remaining three
            // come from its generic bases.
            properties[16] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info16Values);

            // This second Parent entry is bound to ObjectWithChildrenAndParent<FunctionTreeNode,
            // FunctionTreeNode>. The cast reaches the member declared on that generic base, which
            // is also the type the DeclaredOnly lookup searches. If FunctionTreeNode hides this
            // property instead of overriding it, this getter reads the base value, not the one at
            // index 4. The value! in the setter only silences the nullable warning, so a null from
            // JSON is still passed on.
            var info17Values = new JsonPropertyInfoValues<FunctionTreeNode?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(ObjectWithChildrenAndParent<FunctionTreeNode, FunctionTreeNode>),
                Converter = null,
                Getter = static obj => ((ObjectWithChildrenAndParent<FunctionTreeNode, FunctionTreeNode>)obj).Parent,
                Setter =
                    static (obj, value) => ((ObjectWithChildrenAndParent<FunctionTreeNode, FunctionTreeNode>)obj).Parent =
                        value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Parent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ObjectWithChildrenAndParent<FunctionTreeNode,
                    FunctionTreeNode>)
                    .GetProperty(
                        "Parent",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            // Index 17 places this entry after Root, so its position in the output comes after
            // every FunctionTreeNode member.
            properties[17] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info17Values);

            // ChildList is listed again, now declared on ObjectWithChildren<FunctionTreeNode>. It
            // is read through that base type's getter and has no setter. IsVirtual marks it as
            // overridable, and the call dispatches to any override on a subclass.
            var info18Values = new JsonPropertyInfoValues<IList<FunctionTreeNode>?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(ObjectWithChildren<FunctionTreeNode>),
                Converter = null,
                Getter = static obj => ((ObjectWithChildren<FunctionTreeNode>)obj).ChildList,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ChildList",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ObjectWithChildren<FunctionTreeNode>)
                    .GetProperty(
                        "ChildList",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            // Index 18 keeps this entry before ChildCount, so the list comes before its count in
            // the output.
            properties[18] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info18Values);

            // ChildCount is a getter-only int from ObjectWithChildren<FunctionTreeNode>. It is
            // written as a JSON number, and a count in the input has no effect.
            var info19Values = new JsonPropertyInfoValues<int> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ObjectWithChildren<FunctionTreeNode>),
                Converter = null,
                Getter = static obj => ((ObjectWithChildren<FunctionTreeNode>)obj).ChildCount,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ChildCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ObjectWithChildren<FunctionTreeNode>)
                    .GetProperty(
                        "ChildCount",
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            };
            // Index 19 fills the last slot, so none of the twenty elements stays null when the
            // array is returned.
            properties[19] = JsonMetadataServices.CreatePropertyInfo(
                options,
                info19Values);

            // Returns the filled array unchanged to the caller, which builds the
            // DescriptorTreeNode type metadata from it. The serializer then writes the properties
            // in this order unless a property sets its own order.
            return properties;
        }
    }
}
