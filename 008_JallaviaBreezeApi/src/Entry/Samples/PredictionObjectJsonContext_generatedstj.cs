/*
 * Supplies System.Text.Json metadata and direct JSON writers for a real-time frame, its release
 * pool interface, a queue of raw frames and a frame stack, as part of the
 * PredictionObjectJsonContext serializer context. Each public property fetches a JsonTypeInfo once
 * through Options.GetTypeInfo and keeps it in a backing field. Each Create_ method builds that
 * info, pointing the library at a PropInit method that describes the properties and at a
 * SerializeHandler that writes straight to a Utf8JsonWriter. The writers call one another for
 * nested values: RtFrameSerializeHandler hands Pool to IFrameReleasePoolSerializeHandler, and the
 * queue writer hands each element to RawFrameSerializeHandler. No creators are supplied, so these
 * types are set up for writing rather than reading.
 */
#nullable disable annotations

namespace Jallavia.Breeze.Api.Entry.Samples
{
    public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the single-entry property list for IFrameReleasePool. The getter casts to the
        /// interface, and IsVirtual is true, as it is for an interface member. Setter is null, so
        /// the serializer can only read IsFixedPool.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] IFrameReleasePoolPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of slots filled below, because a slot left
            // unset would stay null.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            // The type argument bool must match what the getter returns. IgnoreCondition and
            // NumberHandling left at default defer to the options.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Frames.IFrameReleasePool),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.Frames.IFrameReleasePool)obj).IsFixedPool,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsFixedPool",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Frames.IFrameReleasePool).GetProperty("IsFixedPool", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };

            // CreatePropertyInfo binds the values above to these options. The resulting entry is
            // what the library uses when it walks properties itself instead of calling the
            // handler.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }

        /// <summary>
        /// Writes an object holding only the IsFixedPool boolean, taken from the interface member.
        /// Any other state of the concrete pool object never reaches the JSON, and a null pool is
        /// written as a JSON null.
        /// </summary>
        private void IFrameReleasePoolSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.RealTime.Frames.IFrameReleasePool value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_IsFixedPool, value.IsFixedPool);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::Jallavia.Breeze.Api.RealTime.Frames.RtConcurrentQueue{T}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtConcurrentQueue<global::Jallavia.Breeze.Api.Frames.RawFrame>> RtConcurrentQueueRawFrame
        {
            // Stores the result in _RtConcurrentQueueRawFrame with ??=, so Options.GetTypeInfo is
            // called only while that field is still null. The cast expects the options to resolve
            // this type to a JsonTypeInfo of exactly this closed generic type.
            get => _RtConcurrentQueueRawFrame ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtConcurrentQueue<global::Jallavia.Breeze.Api.Frames.RawFrame>>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtConcurrentQueue<global::Jallavia.Breeze.Api.Frames.RawFrame>));
        }

        /// <summary>
        /// Builds collection metadata for a queue of RawFrame. When
        /// TryGetTypeInfoForRuntimeCustomConverter returns true, it has already produced the info,
        /// and the collection setup below is skipped.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtConcurrentQueue<global::Jallavia.Breeze.Api.Frames.RawFrame>> Create_RtConcurrentQueueRawFrame(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.RealTime.Frames.RtConcurrentQueue<global::Jallavia.Breeze.Api.Frames.RawFrame>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtConcurrentQueue<global::Jallavia.Breeze.Api.Frames.RawFrame>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Jallavia.Breeze.Api.RealTime.Frames.RtConcurrentQueue<global::Jallavia.Breeze.Api.Frames.RawFrame>>()
                {
                    // With no ObjectCreator, this metadata cannot make a new queue when reading
                    // JSON; the SerializeHandler covers writing.
                    ObjectCreator = null,
                    SerializeHandler = RtConcurrentQueueRawFrameSerializeHandler
                };

                // The second type argument, RawFrame, gives the library the element type it uses
                // when it walks the collection itself.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtConcurrentQueue<global::Jallavia.Breeze.Api.Frames.RawFrame>, global::Jallavia.Breeze.Api.Frames.RawFrame>(options, objectInfo);
                // A default NumberHandling means no per-type override, so numbers follow whatever
                // handling the options set.
                jsonTypeInfo.NumberHandling = default;
            }
            // OriginatingResolver records which resolver produced the info. It is set on both
            // paths, including for an info returned by the custom-converter helper.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes the queue as a JSON array, passing each item through RawFrameSerializeHandler. An
        /// empty queue gives an empty array, and a null queue gives null.
        /// </summary>
        private void RtConcurrentQueueRawFrameSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.RealTime.Frames.RtConcurrentQueue<global::Jallavia.Breeze.Api.Frames.RawFrame> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            // The explicit cast selects the IEnumerable<RawFrame> enumerator, so the array follows
            // whatever order that enumerator yields. A queue holding three frames produces a
            // three-element array in that order.
            foreach (var element in (global::System.Collections.Generic.IEnumerable<global::Jallavia.Breeze.Api.Frames.RawFrame>)value)
            {
                RawFrameSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame> RtFrame
        {
            // Uses the same lazy pattern: the first non-null result is kept in _RtFrame, and later
            // reads skip Options.GetTypeInfo.
            get => _RtFrame ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame));
        }

        /// <summary>
        /// Builds object metadata for RtFrame. The property list is not built here:
        /// PropertyMetadataInitializer defers RtFramePropInit until the library needs it, reusing
        /// the options captured from this call and ignoring the lambda's own argument.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame> Create_RtFrame(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame>()
                {
                    // Every creator hook is null, so this metadata offers no way to construct an
                    // RtFrame when reading JSON, even though Pool has a setter.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RtFramePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = RtFrameSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes nine properties. The first three are declared on RtFrame (Pool, DataType,
        /// FloatMatrices), and the last six on Frame (DataType, Rows, Columns, FrameSize,
        /// BandNames, RgbBands), whose getters cast the instance to Frame. DataType therefore
        /// appears twice, once for each declaring type.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RtFramePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];

            // Pool is the only entry with a Setter; every other entry is read-only to the
            // serializer. Its value type is the interface, so whatever concrete pool it holds is
            // described only through IFrameReleasePool.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.RealTime.Frames.IFrameReleasePool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame)obj).Pool,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame)obj).Pool = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Pool",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame).GetProperty("Pool", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Breeze.Api.RealTime.Frames.IFrameReleasePool), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // This is RtFrame's own DataType, marked virtual. The fast writer emits a single
            // DataType key, read from value.DataType.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Hardware.Device.Devices.Cameras.DataSize>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame)obj).DataType,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DataType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame).GetProperty("DataType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Hardware.Device.Devices.Cameras.DataSize), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // FloatMatrices is a FloatMatrix array, and the fast writer passes it whole to
            // FloatMatrixArraySerializeHandler, which also receives a null array as is.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame)obj).FloatMatrices,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FloatMatrices",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame).GetProperty("FloatMatrices", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix[]), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // This is Frame's DataType entry, kept alongside RtFrame's entry at index 1. Since
            // JsonPropertyName is null on both, each takes its JSON name from PropertyName under
            // the options' naming policy.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Hardware.Device.Devices.Cameras.DataSize>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Frames.Frame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Frames.Frame)obj).DataType,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DataType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Frames.Frame).GetProperty("DataType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Hardware.Device.Devices.Cameras.DataSize), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // Rows is typed BandCount and Columns is typed LineWidth, and each has its own writer
            // call in RtFrameSerializeHandler.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Util.Type.BandCount>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Frames.Frame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Frames.Frame)obj).Rows,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Rows",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Frames.Frame).GetProperty("Rows", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Breeze.Api.Util.Type.BandCount), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Util.Type.LineWidth>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Frames.Frame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Frames.Frame)obj).Columns,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Columns",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Frames.Frame).GetProperty("Columns", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Breeze.Api.Util.Type.LineWidth), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // FrameSize is the only plain int in this list, so it needs no nested type info and is
            // written with WriteNumber directly.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Frames.Frame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Frames.Frame)obj).FrameSize,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FrameSize",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Frames.Frame).GetProperty("FrameSize", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Util.Type.BandNames>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Frames.Frame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Frames.Frame)obj).BandNames,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "BandNames",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Frames.Frame).GetProperty("BandNames", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Breeze.Api.Util.Type.BandNames), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Util.Type.RgbBands>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Frames.Frame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Frames.Frame)obj).RgbBands,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RgbBands",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Frames.Frame).GetProperty("RgbBands", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Breeze.Api.Util.Type.RgbBands), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            return properties;
        }

        /// <summary>
        /// Writes an RtFrame as one JSON object with keys in a fixed order: Pool, DataType,
        /// FloatMatrices, Rows, Columns, FrameSize, BandNames, RgbBands. That is the property array
        /// order with the second DataType left out. A null frame is written as null. Adding or
        /// changing a property on RtFrame or Frame means updating both RtFramePropInit and this
        /// method.
        /// </summary>
        private void RtFrameSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Pool goes through IFrameReleasePoolSerializeHandler, so the output is either an
            // object with just IsFixedPool or null when no pool is set.
            writer.WritePropertyName(PropName_Pool);
            IFrameReleasePoolSerializeHandler(writer, value.Pool);
            writer.WritePropertyName(PropName_DataType);
            // DataType goes through JsonSerializer.Serialize with this context's DataSize type
            // info rather than a direct handler, so whatever converter that info holds decides its
            // output.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.DataType, DataSize);
            writer.WritePropertyName(PropName_FloatMatrices);
            FloatMatrixArraySerializeHandler(writer, value.FloatMatrices);
            writer.WritePropertyName(PropName_Rows);
            BandCountSerializeHandler(writer, value.Rows);
            writer.WritePropertyName(PropName_Columns);
            LineWidthSerializeHandler(writer, value.Columns);
            // WriteNumber writes the key and the value in one call, which is why FrameSize has no
            // WritePropertyName before it.
            writer.WriteNumber(PropName_FrameSize, value.FrameSize);
            writer.WritePropertyName(PropName_BandNames);
            BandNamesSerializeHandler(writer, value.BandNames);
            writer.WritePropertyName(PropName_RgbBands);
            RgbBandsSerializeHandler(writer, value.RgbBands);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::Jallavia.Breeze.Api.RealTime.Frames.RtFrameStack"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrameStack> RtFrameStack
        {
            // Uses the same lazy pattern as RtFrame, keeping the first non-null result in
            // _RtFrameStack.
            get => _RtFrameStack ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrameStack>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrameStack));
        }

        /// <summary>
        /// Builds RtFrameStack metadata the same way as Create_RtFrame. Properties come from
        /// RtFrameStackPropInit when first needed, writing goes through
        /// RtFrameStackSerializeHandler, and no creator is given for reading.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrameStack> Create_RtFrameStack(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrameStack>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrameStack> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrameStack>()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RtFrameStackPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = RtFrameStackSerializeHandler
                };

                // As with RtFrame, CreateObjectInfo combines these values with the options, and
                // the property initializer stays deferred until the library asks for properties.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
