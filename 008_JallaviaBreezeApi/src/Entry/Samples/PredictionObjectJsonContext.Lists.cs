/*
 * Supplies JSON serialization metadata for several list and collection types whose elements are
 * DTOs, tree nodes, parameters, models and comments. Most element types here get three members: a
 * cached public property, a Create_ factory and a write routine. Reading a property asks the
 * context's Options for the metadata and keeps the result in a backing field. A factory first lets
 * TryGetTypeInfoForRuntimeCustomConverter supply the metadata; if it does not, the factory builds
 * the metadata from a JsonCollectionInfoValues naming the write routine. Both paths then stamp
 * this context as OriginatingResolver. A write routine emits null for a null collection and
 * otherwise a JSON array, passing each element to that element type's writer.
 */
namespace Jallavia.Breeze.Api.Entry.Samples {
    public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable CA1861 // Avoid constant arrays as arguments
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::PredictionObject.Dto>> IListDto
        {
            // The ??= makes the first read call Options.GetTypeInfo and store the result, and
            // later reads return the stored field without a lookup. The cast holds because the
            // Type requested is exactly IList<PredictionObject.Dto>, the type this property is
            // declared with. If two threads make the first read at once, both may do the lookup,
            // and the field keeps whichever assignment lands last.
            get => _IListDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::PredictionObject.Dto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IList<global::PredictionObject.Dto>));
        }
#pragma warning restore CA1861 // Avoid constant arrays as arguments

        /// <summary>
        /// Builds metadata for IList&lt;PredictionObject.Dto&gt; against the options passed in. The
        /// result is only returned; nothing in this method stores it in _IListDto.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::PredictionObject.Dto>> Create_IListDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the check returns true, its out value is used unchanged and the block below is
            // skipped. On that path, neither IListDtoSerializeHandler nor the NumberHandling
            // assignment is applied.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IList<global::PredictionObject.Dto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::PredictionObject.Dto>> jsonTypeInfo))
            {
                // ObjectCreator is null because IList<T> is an interface and has no constructor to
                // call. SerializeHandler points at IListDtoSerializeHandler, which writes this
                // list shape directly to a Utf8JsonWriter.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IList<global::PredictionObject.Dto>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IListDtoSerializeHandler
                };

                // CreateIListInfo is the library factory for types that implement IList<T>. Its
                // second type argument gives the element type, PredictionObject.Dto.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIListInfo<global::System.Collections.Generic.IList<global::PredictionObject.Dto>, global::PredictionObject.Dto>(
                    options, objectInfo);
                // Null means the list type sets no number-handling override of its own, so any
                // number handling comes from the options instead.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both paths, including metadata returned by the custom-converter
            // check. The returned object therefore always records this context as the resolver
            // that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes an IList&lt;PredictionObject.Dto&gt; directly. A null list becomes the literal
        /// null, an empty list becomes [], and a three-item list becomes an array of three entries
        /// in index order.
        /// </summary>
        private void IListDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IList<global::PredictionObject.Dto>? value)
        {
            // This test comes before WriteStartArray, so a null list yields a single null token
            // and never an opening bracket.
            if (value == null)
            {
                writer.WriteNullValue();
                // Returning here keeps the array tokens below from following the null token, which
                // would produce invalid JSON.
                return;
            }

            // The opening bracket must be written before any element and matched by WriteEndArray
            // after the loop; the writer needs the two to balance.
            writer.WriteStartArray();

            // The loop bound reads value.Count on every pass and indexes from 0, so elements are
            // written in list order.
            for (int i = 0; i < value.Count; i++)
            {
                // Every element, a null one included, is passed to DtoSerializeHandler, and that
                // handler decides how the element is written.
                DtoSerializeHandler(writer, value[i]);
            }

            // Closes the array opened above; without it the writer would be left inside an
            // unfinished array.
            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable CA1861 // Avoid constant arrays as arguments
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::PredictionObject>> IListPredictionObject
        {
            // The first read resolves the metadata through Options.GetTypeInfo and caches it in
            // _IListPredictionObject, and later reads return that field.
            get => _IListPredictionObject ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::PredictionObject>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IList<global::PredictionObject>));
        }
#pragma warning restore CA1861 // Avoid constant arrays as arguments

        /// <summary>
        /// Builds IList&lt;PredictionObject&gt; metadata for the given options. It follows the same
        /// steps as Create_IListDto but uses PredictionObject elements and its own write routine.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::PredictionObject>> Create_IListPredictionObject(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A true result means the options already produce the metadata, and only
            // OriginatingResolver is set on it below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IList<global::PredictionObject>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::PredictionObject>> jsonTypeInfo))
            {
                // A null ObjectCreator reflects that the interface cannot be instantiated. The
                // handler named here writes the list without any further metadata lookup.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IList<global::PredictionObject>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IListPredictionObjectSerializeHandler
                };

                // The element type argument PredictionObject must match the list's element type,
                // or the call does not compile.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIListInfo<global::System.Collections.Generic.IList<global::PredictionObject>, global::PredictionObject>(
                    options, objectInfo);
                // With no override on the list type itself, numbers follow whatever the options
                // specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is stamped on both the converter path and the built path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Produces null for a null list and otherwise a JSON array. For example, a two-item list
        /// is written as [first, second], with each item written by
        /// PredictionObjectSerializeHandler.
        /// </summary>
        private void IListPredictionObjectSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IList<global::PredictionObject>? value)
        {
            // A null list is handled before any bracket is written, so no empty array appears in
            // its place.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Opening and closing brackets enclose the loop, which is how an empty list comes out
            // as [].
            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                // Elements are written one after another inside the open array, in index order.
                PredictionObjectSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable CA1861 // Avoid constant arrays as arguments
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Sample>> IListSample
        {
            // The field _IListSample is filled on the first read and returned on every later read.
            get => _IListSample ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Sample>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IList<global::Sample>));
        }
#pragma warning restore CA1861 // Avoid constant arrays as arguments

        /// <summary>
        /// Builds IList&lt;Sample&gt; metadata. It returns either the converter-supplied metadata
        /// or metadata built from IListSampleSerializeHandler, with this context set as origin in
        /// both cases.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Sample>> Create_IListSample(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Only when this returns false are the collection values and handler set up below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IList<global::Sample>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Sample>> jsonTypeInfo))
            {
                // No creator is given for the interface type. The write routine is the only
                // behaviour supplied here.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IList<global::Sample>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IListSampleSerializeHandler
                };

                // Item metadata is keyed to Sample, the second type argument.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIListInfo<global::System.Collections.Generic.IList<global::Sample>, global::Sample>(
                    options, objectInfo);
                // Null leaves number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is assigned after the branch so that it applies whichever way jsonTypeInfo was
            // obtained.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes an IList&lt;Sample&gt; as a JSON array of elements written by
        /// SampleSerializeHandler, or as null when the list itself is null.
        /// </summary>
        private void IListSampleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IList<global::Sample>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            // Walks indexes 0 to Count - 1; a list with Count 0 skips the loop and leaves just [].
            for (int i = 0; i < value.Count; i++)
            {
                SampleSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable CA1861 // Avoid constant arrays as arguments
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>> IListFunctionTreeNode
        {
            // Caches the IList<FunctionTreeNode> metadata on first access.
            get => _IListFunctionTreeNode ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>));
        }
#pragma warning restore CA1861 // Avoid constant arrays as arguments

        /// <summary>
        /// Builds the metadata for lists of FunctionTreeNode, using the same converter-first order
        /// as the factories above.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>> Create_IListFunctionTreeNode(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options yield metadata through this check, that object is returned with only
            // its OriginatingResolver changed.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>> jsonTypeInfo))
            {
                // The handler named here lets the list be written without a per-element metadata
                // lookup.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IListFunctionTreeNodeSerializeHandler
                };

                // FunctionTreeNode is the element type passed to CreateIListInfo.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIListInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>, global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>(
                    options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // The origin is recorded on both paths before the metadata is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes lists of FunctionTreeNode. Nesting comes only from whatever
        /// FunctionTreeNodeSerializeHandler writes for each element, because this routine adds a
        /// single array level.
        /// </summary>
        private void IListFunctionTreeNodeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                // Each node goes to FunctionTreeNodeSerializeHandler inside the open array.
                FunctionTreeNodeSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable CA1861 // Avoid constant arrays as arguments
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>> IListFunctionParameter
        {
            // Caches the IList<FunctionParameter> metadata after the first lookup through Options.
            get => _IListFunctionParameter ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>));
        }
#pragma warning restore CA1861 // Avoid constant arrays as arguments

        /// <summary>
        /// Builds the FunctionParameter list metadata. The steps match the other IList factories;
        /// only its write routine differs in how it writes elements.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>> Create_IListFunctionParameter(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When this returns true, the converter-supplied metadata is returned without the
            // handler below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>> jsonTypeInfo))
            {
                // The handler set here is IListFunctionParameterSerializeHandler, which hands
                // elements to JsonSerializer and does not call a direct writer.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IListFunctionParameterSerializeHandler
                };

                // FunctionParameter is the element type given to the library.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIListInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>, global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>(
                    options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Recorded on both paths, as in the other factories.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// A null list becomes null, and any other list becomes a JSON array. Unlike the other list
        /// routines here, each element goes through JsonSerializer.Serialize with the
        /// FunctionParameter metadata, not a direct per-type handler.
        /// </summary>
        private void IListFunctionParameterSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                // Serializing through the FunctionParameter metadata property runs the library's
                // full path for each element, so whatever that metadata carries applies to every
                // item.
                global::System.Text.Json.JsonSerializer.Serialize(writer, value[i], FunctionParameter);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable CA1861 // Avoid constant arrays as arguments
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>> IListRtModel
        {
            // Lazily stores the IList<RtModel> metadata in _IListRtModel.
            get => _IListRtModel ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>));
        }
#pragma warning restore CA1861 // Avoid constant arrays as arguments

        /// <summary>
        /// Builds the RtModel list metadata. If the custom-converter check succeeds, it returns
        /// that metadata; otherwise it builds collection info whose writer is
        /// IListRtModelSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>> Create_IListRtModel(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A successful check bypasses the collection values, the handler and the
            // NumberHandling setting.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IListRtModelSerializeHandler
                };

                // RtModel is the element type argument.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIListInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>, global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>(
                    options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Set after the branch, so both outcomes carry this context as origin.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes null or a JSON array of RtModel elements, each written by RtModelSerializeHandler
        /// in index order.
        /// </summary>
        private void IListRtModelSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModelParameters.RtModel>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                // Elements are written into the array opened just before the loop.
                RtModelSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable CA1861 // Avoid constant arrays as arguments
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModuleHolder>> IListRtModuleHolder
        {
            // The first access resolves IList<RtModuleHolder> metadata from Options and keeps it
            // in _IListRtModuleHolder.
            get => _IListRtModuleHolder ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModuleHolder>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModuleHolder>));
        }
#pragma warning restore CA1861 // Avoid constant arrays as arguments

        /// <summary>
        /// Builds the RtModuleHolder list metadata, trying the custom-converter path first.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModuleHolder>> Create_IListRtModuleHolder(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Only a false result leads to building collection info here.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModuleHolder>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModuleHolder>> jsonTypeInfo))
            {
                // A null creator is used for the interface type; the write routine is
                // IListRtModuleHolderSerializeHandler.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModuleHolder>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IListRtModuleHolderSerializeHandler
                };

                // RtModuleHolder is the element type passed to CreateIListInfo.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIListInfo<global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModuleHolder>, global::Jallavia.Breeze.Api.RealTime.RtModuleHolder>(
                    options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // The origin is set whichever path produced the metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes null for a null list, or an array of RtModuleHolder elements, each written by
        /// RtModuleHolderSerializeHandler.
        /// </summary>
        private void IListRtModuleHolderSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IList<global::Jallavia.Breeze.Api.RealTime.RtModuleHolder>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                // Elements are written in index order inside the open array.
                RtModuleHolderSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable CA1861 // Avoid constant arrays as arguments
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.DescriptorTreeNode>> IReadOnlyListDescriptorTreeNode
        {
            // Caches metadata for IReadOnlyList<DescriptorTreeNode>, a read-only list interface,
            // rather than IList.
            get => _IReadOnlyListDescriptorTreeNode ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.DescriptorTreeNode>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.DescriptorTreeNode>));
        }
#pragma warning restore CA1861 // Avoid constant arrays as arguments

        /// <summary>
        /// Builds the metadata for IReadOnlyList&lt;DescriptorTreeNode&gt;. Because
        /// IReadOnlyList&lt;T&gt; does not implement IList&lt;T&gt;, the built path uses the
        /// enumerable factory, not CreateIListInfo.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.DescriptorTreeNode>> Create_IReadOnlyListDescriptorTreeNode(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A true result returns the converter-supplied metadata, with only its origin set.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.DescriptorTreeNode>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.DescriptorTreeNode>> jsonTypeInfo))
            {
                // No creator is given, since the interface cannot be constructed; the writer is
                // IReadOnlyListDescriptorTreeNodeSerializeHandler.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.DescriptorTreeNode>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListDescriptorTreeNodeSerializeHandler
                };

                // CreateIEnumerableInfo treats the type as a plain enumerable of
                // DescriptorTreeNode, which matches the foreach in its write routine.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.DescriptorTreeNode>, global::Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.DescriptorTreeNode>(
                    options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Recorded on both paths before the metadata is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes null for a null list, or an array built by enumerating the list. An empty list
        /// gives [], and three nodes give three entries in enumeration order.
        /// </summary>
        private void IReadOnlyListDescriptorTreeNodeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.DescriptorTreeNode>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            // Uses foreach over the enumerator instead of indexing with Count, unlike the IList
            // routines above, so elements come out in the order the enumerator yields them.
            foreach (global::Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.DescriptorTreeNode element in value)
            {
                // Each node is written by DescriptorTreeNodeSerializeHandler inside the open
                // array.
                DescriptorTreeNodeSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable CA1861 // Avoid constant arrays as arguments
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Factors.Category.CatClass>> ListCatClass
        {
            // Caches the List<CatClass> metadata on the first read.
            get => _ListCatClass ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Factors.Category.CatClass>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Factors.Category.CatClass>));
        }
#pragma warning restore CA1861 // Avoid constant arrays as arguments

        /// <summary>
        /// Builds metadata for the concrete List&lt;CatClass&gt;. Unlike the interface factories
        /// above, it supplies an object creator.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Factors.Category.CatClass>> Create_ListCatClass(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A successful check returns the converter-supplied metadata with only its origin set.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Factors.Category.CatClass>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Factors.Category.CatClass>> jsonTypeInfo))
            {
                // List<T> is a concrete class, so ObjectCreator is a static lambda that returns a
                // new empty list. The lambda captures no state.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Factors.Category.CatClass>> objectInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Factors.Category.CatClass>(),
                    SerializeHandler = ListCatClassSerializeHandler
                };

                // CreateListInfo is the library factory for List<T> itself; CatClass is given as
                // the element type.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Factors.Category.CatClass>, global::Jallavia.Breeze.Api.Entry.Factors.Category.CatClass>(
                    options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both paths before returning.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes null for a null List&lt;CatClass&gt;, otherwise an array whose elements are
        /// written by CatClassSerializeHandler in index order.
        /// </summary>
        private void ListCatClassSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Factors.Category.CatClass>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                // Each CatClass element is written inside the open array.
                CatClassSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable CA1861 // Avoid constant arrays as arguments
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>> List_Measurements_Comment
        {
            // Caches the metadata for a list of Measurements comments in
            // _List_Measurements_Comment; the Measurements_ prefix in the name sets this Comment
            // type apart.
            get => _List_Measurements_Comment ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>));
        }
#pragma warning restore CA1861 // Avoid constant arrays as arguments

        /// <summary>
        /// Builds metadata for List&lt;CommentList.Comment&gt;, with a parameterless-list creator
        /// and its own write routine.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>> Create_List_Measurements_Comment(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A true result means the converter-supplied metadata is returned with only its origin
            // stamped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>> jsonTypeInfo))
            {
                // The creator makes an empty List<Comment>; the writer is
                // List_Measurements_CommentSerializeHandler.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>> objectInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>(),
                    SerializeHandler = List_Measurements_CommentSerializeHandler
                };

                // CreateListInfo with CommentList.Comment as the element type.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>, global::Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>(
                    options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Applied on both paths.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes null, or an array of comments in index order, each written by
        /// Measurements_CommentSerializeHandler.
        /// </summary>
        private void List_Measurements_CommentSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                // The element writer keeps the same Measurements_ prefix used in the property
                // name.
                Measurements_CommentSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable CA1861 // Avoid constant arrays as arguments
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CoreReg.CoreLine>> ListCoreLine
        {
            // Caches the List<CoreLine> metadata after the first lookup through Options, and later
            // reads return the stored field.
            get => _ListCoreLine ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CoreReg.CoreLine>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CoreReg.CoreLine>));
        }
#pragma warning restore CA1861 // Avoid constant arrays as arguments
    }
}
