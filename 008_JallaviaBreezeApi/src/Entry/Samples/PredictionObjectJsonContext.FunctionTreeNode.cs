/*
 * Builds the System.Text.Json property metadata for FunctionTreeNode. A single static method fills
 * a fixed 18-slot array of JsonPropertyInfo objects. For each slot it fills a
 * JsonPropertyInfoValues record with a typed getter, an optional setter, naming fields and a
 * reflection hook, then passes that record and the caller's options to
 * JsonMetadataServices.CreatePropertyInfo. Slots 0 to 14 read members through a FunctionTreeNode
 * cast, while slots 15 to 17 read Parent, ChildList and ChildCount through the generic types
 * ObjectWithChildrenAndParent and ObjectWithChildren. Nothing is cached between calls, so each
 * call builds fresh metadata tied to the options it receives.
 */
#pragma warning disable CS8765

namespace Jallavia.Breeze.Api.Entry.Samples
{
    public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {

        /// <summary>
        /// Takes the options that every property info is bound to and returns the infos in a fixed
        /// order. Index i of the array always holds the info built from infoI, so adding or
        /// removing a member means changing the array size and renumbering every later slot
        /// together.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FunctionTreeNodePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size 18 must match the number of infoN blocks below. A larger size would leave
            // null slots at the end, and a smaller one would throw IndexOutOfRangeException at the
            // first out-of-range assignment.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[18];

            // Alias is a string with both a getter and a setter, so this entry lets serialization
            // write it and deserialization assign it.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // AttributeProviderFactory in each block is a static lambda that runs only when
                // invoked. It looks the property up by reflection with public and non-public
                // instance flags, the exact return type and no index parameters. If no member
                // matches all of these, GetProperty returns null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).Alias,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).Alias = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Alias",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("Alias", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo combines these values with the options. Converter,
            // IgnoreCondition and NumberHandling left null fall back to what the options and the
            // property type supply. JsonPropertyName left null means the JSON key comes from
            // PropertyName, after any naming policy set in the options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            // AliasOrNodeString has a getter but no setter, so it appears in written JSON, while
            // reading JSON has no delegate through which to assign it.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // Getter and Setter lambdas are static and capture nothing; they cast the incoming
                // object to FunctionTreeNode, so any other runtime type fails with
                // InvalidCastException.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).AliasOrNodeString,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AliasOrNodeString",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("AliasOrNodeString", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 1 follows slot 0; by default the order of this array is the order in which keys
            // are written.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            // Parent has the node's own type, so the parent's value is serialized with
            // FunctionTreeNode metadata again, recursing up through each parent that is not null.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>
            {
                // Unlike Alias and AliasOrNodeString, Parent is marked virtual, and it keeps a
                // setter so deserialization can assign it.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).Parent,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).Parent = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Parent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("Parent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 2 is the Parent entry declared on the node. Slot 15 holds a second Parent entry
            // whose getter and setter go through ObjectWithChildrenAndParent instead, and the two
            // should be kept in step when either changes.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>(options, info2);

            // ChildList is typed as an IList of nodes, so each element is written with the same
            // node metadata as the parent object.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>>
            {
                // ChildList is virtual and has no setter delegate, so deserialization cannot
                // replace the list reference through this entry.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).ChildList,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ChildList",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("ChildList", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IList<Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 3 and slot 16 both carry the JSON name ChildList with different declaring
            // types, so a rename or type change here should be checked against slot 16.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>>(options, info3);

            // Function is declared as AbstractBreezeFunction, and the metadata is created against
            // that declared type rather than any subtype stored at runtime.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.AbstractBreezeFunction>
            {
                // Function is public, non-virtual and read-write, so it is one of the few members
                // a JSON read can assign.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).Function,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).Function = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Function",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("Function", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.AbstractBreezeFunction), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The generic argument of CreatePropertyInfo must match the one on info4; a mismatch
            // between the two types would not compile.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.AbstractBreezeFunction>(options, info4);

            // Index is a read-write int. Because NumberHandling is null, its format follows the
            // options, which by default use JSON numbers rather than quoted strings.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).Index,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).Index = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Index",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("Index", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Index round-trips as whatever int is stored; these values carry no range check, so
            // negative or large values pass through unchanged.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info5);

            // Enabled is a read-write bool, written as JSON true or false and assignable on read.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).Enabled,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).Enabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Enabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("Enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 6 is the second boolean entry and the last of the read-write members declared
            // on the node; every later entry up to slot 14 lacks a setter.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);

            // Analyse is exposed with a getter only. Its object is serialized through whatever
            // metadata the options resolve for the Analyse type, and reading cannot assign it
            // here.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Entry.Analyses.Analyse>
            {
                // Analyse is public and non-virtual; it is also the first of several getter-only
                // entries for related Analyse and Factor data.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).Analyse,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Analyse",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("Analyse", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(Jallavia.Breeze.Api.Entry.Analyses.Analyse), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 7 pairs with slots 8 and 9, which expose string identifiers next to this
            // object.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Jallavia.Breeze.Api.Entry.Analyses.Analyse>(options, info7);

            // AnalyseUid is a getter-only string, so it is written alongside the Analyse object
            // but never assigned from JSON through this entry.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).AnalyseUid,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AnalyseUid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("AnalyseUid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Because AnalyseUid and Analyse are separate entries, both appear in written JSON
            // when neither is ignored by the options.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info8);

            // AnalyseUidForHandler is another getter-only string beside AnalyseUid; both are
            // emitted under their own JSON keys.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).AnalyseUidForHandler,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AnalyseUidForHandler",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("AnalyseUidForHandler", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 9 completes the Analyse-related group; slot 10 begins the matching group for
            // Factor.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info9);

            // Factor is exposed with a getter only and serialized with the metadata the options
            // resolve for the Factor type.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Entry.Factors.Factor>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).Factor,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Factor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("Factor", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(Jallavia.Breeze.Api.Entry.Factors.Factor), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 10 holds the Factor object, and slot 11 holds its string identifier.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Jallavia.Breeze.Api.Entry.Factors.Factor>(options, info10);

            // FactorUid is a getter-only string, written next to the Factor object and never
            // assigned from JSON through this entry.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).FactorUid,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FactorUid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("FactorUid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 11 ends the Factor group; the next two slots are boolean flags.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info11);

            // HasResult is a getter-only bool, so it appears in written JSON, while any value
            // under that key in input JSON has no setter to go to.
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).HasResult,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasResult",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("HasResult", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 12 is the first of two read-only flags.
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info12);

            // HasSegmentation is also a getter-only bool, written but not assignable from JSON
            // here.
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).HasSegmentation,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasSegmentation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("HasSegmentation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 13 is the second read-only flag.
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info13);

            // Root is a getter-only FunctionTreeNode, so its value is serialized with the node
            // metadata again. Unlike Parent, it is non-virtual and has no setter.
            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode)obj).Root,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Root",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode).GetProperty("Root", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 14 is the last entry declared on FunctionTreeNode itself.
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>(options, info14);

            // From here on, DeclaringType is a generic type closed over FunctionTreeNode, and the
            // getter casts the incoming object to that type; an object that is not one fails the
            // cast with InvalidCastException.
            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>
            {
                // This Parent is virtual and read-write on ObjectWithChildrenAndParent, and both
                // type arguments are FunctionTreeNode.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(ObjectWithChildrenAndParent<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode, global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>),
                Converter = null,
                Getter = static obj => ((ObjectWithChildrenAndParent<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode, global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>)obj).Parent,
                Setter = static (obj, value) => ((ObjectWithChildrenAndParent<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode, global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>)obj).Parent = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Parent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ObjectWithChildrenAndParent<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode, global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>).GetProperty("Parent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 15 gives a second Parent entry alongside slot 2, this one bound through the
            // ObjectWithChildrenAndParent type.
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>(options, info15);

            // ChildList is read through ObjectWithChildren with a getter only, giving the same
            // JSON name and element type as slot 3.
            var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>>
            {
                // This entry is virtual and has no setter, matching the node-level ChildList in
                // slot 3.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(ObjectWithChildren<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>),
                Converter = null,
                Getter = static obj => ((ObjectWithChildren<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>)obj).ChildList,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ChildList",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ObjectWithChildren<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>).GetProperty("ChildList", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IList<Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 16 mirrors slot 3; both yield an IList of FunctionTreeNode, so element metadata
            // is shared.
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>>(options, info16);

            // ChildCount is a getter-only int read through ObjectWithChildren, so it is written
            // out but never assigned from JSON.
            var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                // ChildCount is not virtual, unlike ChildList on the same type, and it is the
                // final entry.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ObjectWithChildren<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>),
                Converter = null,
                Getter = static obj => ((ObjectWithChildren<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>)obj).ChildCount,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ChildCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ObjectWithChildren<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>).GetProperty("ChildCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Index 17 is the last slot an 18-element array allows, so every slot from 0 to 17 has
            // now been assigned exactly once.
            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info17);

            // Returns the filled array to the caller. The array is new on each call, so changes to
            // it do not reach metadata built by other calls.
            return properties;
        }
    }
}
