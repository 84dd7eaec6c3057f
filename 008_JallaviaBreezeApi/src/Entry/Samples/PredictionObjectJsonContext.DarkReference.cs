/*
 * Supplies System.Text.Json metadata and direct write paths for the spectral reference types, as
 * part of a partial JsonSerializerContext that also acts as its own type-info resolver.
 * DarkReferencePropInit builds descriptors for twelve properties read from a SpectralReference.
 * DarkReferenceSerializeHandler writes the same twelve values straight to a Utf8JsonWriter in the
 * same order, handing nested values to sibling handlers. The array and DarkReferenceAfter members
 * resolve their type info lazily through Options and cache it in backing fields, while the Create_
 * methods build that info once and tag it with this context as its resolver.
 */
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8600 // Converting null literal or possible null value to non-nullable type
#pragma warning disable CS8602 // Possible null reference argument
#pragma warning disable CS8604 // Possible null reference argument for parameter
#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor
#pragma warning disable CS8631 // The type cannot be used as type parameter in the generic type or method

namespace Jallavia.Breeze.Api.Entry.Samples
{
    public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the property metadata array for a SpectralReference-shaped object, one entry per
        /// property. Each entry is made by filling a JsonPropertyInfoValues&lt;T&gt; with the
        /// property's CLR type and handing it, together with the caller's options, to
        /// JsonMetadataServices.CreatePropertyInfo. The options object passed in is the one each
        /// JsonPropertyInfo is bound to, so converters and naming policies come from it. The
        /// property order in the array matches the order DarkReferenceSerializeHandler writes
        /// fields in.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DarkReferencePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Fixed at twelve slots, one for each infoN block below; adding or removing a property
            // means changing this size and every later index together.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];

            // Frames is a list of RawFrame; its Setter is null, so this descriptor offers no way
            // to assign a new list when reading JSON.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Frames.RawFrame>>()
            {
                // These flags describe a public, non-virtual instance property. Converter null
                // lets the converter for the property type come from the options, IgnoreCondition
                // null leaves ignoring to the options' defaults, and JsonPropertyName null means
                // the JSON name comes from PropertyName after any naming policy in the options.
                // AttributeProviderFactory looks the property up by reflection, by name, with
                // public or non-public instance binding, the exact property type and no index
                // parameters; being a static lambda, that lookup runs only when it is invoked.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).Frames,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Frames",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference).GetProperty("Frames", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Frames.RawFrame>), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 0 holds Frames; the slot index is the position in the returned array and is
            // independent of the JSON field name.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Name is a string with a getter only, so it is written but cannot be set through this
            // metadata.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).Name,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 1 holds Name.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Description is one of the few properties here whose Setter is not null, so a JSON
            // value for it can be assigned back onto the object.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).Description,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).Description = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Description",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference).GetProperty("Description", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 2 holds Description.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // File, HeaderFile and ThumbnailPngFile are string properties with no setter; they are
            // emitted when writing but carry no assignment path for reading.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).File,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "File",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference).GetProperty("File", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 3 holds File.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // HeaderFile follows the same read-only string pattern as File.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).HeaderFile,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HeaderFile",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference).GetProperty("HeaderFile", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 4 holds HeaderFile.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // ThumbnailPngFile follows the same read-only string pattern as File.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).ThumbnailPngFile,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ThumbnailPngFile",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference).GetProperty("ThumbnailPngFile", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 5 holds ThumbnailPngFile.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // RawFile is declared as the interface IRawFile, so the getter returns whatever
            // implementation the object holds; it has a setter, so it can also be assigned when
            // reading.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Util.Raw.IRawFile>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).RawFile,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).RawFile = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RawFile",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference).GetProperty("RawFile", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Breeze.Api.Util.Raw.IRawFile), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 6 holds RawFile.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            // Count is an int with no setter; NumberHandling null means it is read and written as
            // a JSON number under the options' default number handling.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).Count,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Count",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference).GetProperty("Count", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 7 holds Count.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            // Quality is typed as SpectralReferenceQuality and has no setter; how its value looks
            // in JSON depends on the converter the options supply for that type.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Util.Measure.SpectralReferenceQuality>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).Quality,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Quality",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference).GetProperty("Quality", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReferenceQuality), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 8 holds Quality.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            // TimeStamp, ReferenceTarget and ZalneTiaHeader each have setters and can be populated
            // when reading.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>()
            {
                // TimeStamp is a DateTimeOffset, a value type, so the getter always yields a value
                // and cannot produce a JSON null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).TimeStamp,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).TimeStamp = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TimeStamp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference).GetProperty("TimeStamp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 9 holds TimeStamp.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

            // ReferenceTarget comes from the hardware device namespace and is assigned through its
            // setter when read.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Hardware.Device.Util.RtReferenceTarget>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).ReferenceTarget,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).ReferenceTarget = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReferenceTarget",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference).GetProperty("ReferenceTarget", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Hardware.Device.Util.RtReferenceTarget), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 10 holds ReferenceTarget.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

            // ZalneTiaHeader comes from the camera device namespace and is likewise assignable
            // when read.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).ZalneTiaHeader,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Measure.SpectralReference)obj).ZalneTiaHeader = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ZalneTiaHeader",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference).GetProperty("ZalneTiaHeader", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 11 holds ZalneTiaHeader, the last index allowed by the array size of twelve.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);

            // Every slot from 0 to 11 has been filled at this point, so no entry in the returned
            // array is null.
            return properties;
        }

        /// <summary>
        /// Writes one DarkReference as a JSON object without going through per-property metadata,
        /// calling the writer directly for each field. Field order here is Frames, Name,
        /// Description, File, HeaderFile, ThumbnailPngFile, RawFile, Count, Quality, TimeStamp,
        /// ReferenceTarget, ZalneTiaHeader, the same order as the descriptors. The PropName_
        /// members supply the field names.
        /// </summary>
        private void DarkReferenceSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference value)
        {
            // A null reference becomes the JSON literal null rather than an empty object, so an
            // array element that is null is still written.
            if (value is null)
            {
                writer.WriteNullValue();
                // Returning here keeps the later member reads from running against a null value.
                return;
            }

            // Opens the object; it must be matched by the WriteEndObject call at the end, or the
            // writer is left inside an unfinished object.
            writer.WriteStartObject();

            // For fields with a nested shape, the name is written first and the value is then
            // produced by another handler, which must write exactly one JSON value so the object
            // stays well formed.
            writer.WritePropertyName(PropName_Frames);
            // The list is delegated to ListRawFrameSerializeHandler, which receives the list as it
            // is, including when it is null.
            ListRawFrameSerializeHandler(writer, value.Frames);
            // Utf8JsonWriter.WriteString with a null string writes a JSON null for that field, so
            // a missing Name yields "Name": null rather than leaving the field out.
            writer.WriteString(PropName_Name, value.Name);
            // Description is written in full even though it is one of the assignable properties;
            // reading and writing use the same field names.
            writer.WriteString(PropName_Description, value.Description);
            // File, HeaderFile and ThumbnailPngFile are written as plain strings in this order,
            // each as its own field.
            writer.WriteString(PropName_File, value.File);
            writer.WriteString(PropName_HeaderFile, value.HeaderFile);
            writer.WriteString(PropName_ThumbnailPngFile, value.ThumbnailPngFile);
            // RawFile's runtime object is passed to IRawFileSerializeHandler, so the JSON shape is
            // whatever that handler writes for the interface type.
            writer.WritePropertyName(PropName_RawFile);
            IRawFileSerializeHandler(writer, value.RawFile);
            // Count is written as a JSON integer, for example a Count of 5 becomes "Count": 5.
            writer.WriteNumber(PropName_Count, value.Count);
            // Quality is handed to its own handler instead of being written as a number or string
            // here.
            writer.WritePropertyName(PropName_Quality);
            SpectralReferenceQualitySerializeHandler(writer, value.Quality);
            // The DateTimeOffset overload of WriteString writes the timestamp as an ISO 8601
            // string that includes its offset.
            writer.WriteString(PropName_TimeStamp, value.TimeStamp);
            // ReferenceTarget and ZalneTiaHeader each get a name written here and a value written
            // by their own handlers.
            writer.WritePropertyName(PropName_ReferenceTarget);
            RtReferenceTargetSerializeHandler(writer, value.ReferenceTarget);
            writer.WritePropertyName(PropName_ZalneTiaHeader);
            ZalneTiaHeaderSerializeHandler(writer, value.ZalneTiaHeader);

            // Closes the object opened at the top; with the null case returning early, every call
            // writes exactly one JSON value.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Exposes the type info for arrays of DarkReference. On the first read it asks
        /// Options.GetTypeInfo for the array type and stores the result in _DarkReferenceArray;
        /// later reads return that stored instance.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference[]> DarkReferenceArray
        {
            // The ??= only assigns when the field is still null, so lookup and cast happen once
            // per context under single-threaded use; the cast relies on GetTypeInfo returning the
            // generic JsonTypeInfo for exactly this array type.
            get => _DarkReferenceArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference[]>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference[]));
        }

        /// <summary>
        /// Builds the type info for DarkReference[] against the given options.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference[]> Create_DarkReferenceArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When TryGetTypeInfoForRuntimeCustomConverter returns true it has already supplied
            // jsonTypeInfo, and the collection metadata below is not built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference[]> jsonTypeInfo))
            {
                // Collection metadata with only a fast-path write handler; ObjectCreator is null,
                // so no custom factory is given for making the array.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference[]>()
                {
                    ObjectCreator = null,
                    SerializeHandler = DarkReferenceArraySerializeHandler
                };

                // CreateArrayInfo is given the element type, DarkReference, and builds the info
                // for the array from it and the options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference>(options, objectInfo);
                // NumberHandling null keeps the options' default number handling for this array
                // type.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both branches so that type info from a custom converter is tagged with this
            // context as well.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes a DarkReference array as a JSON array by calling DarkReferenceSerializeHandler
        /// for each element in index order.
        /// </summary>
        private void DarkReferenceArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference[]? value)
        {
            // A null array becomes a JSON null, while an empty array still reaches the loop and
            // becomes [].
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // For example, an array holding one DarkReference and then a null is written as [ {…},
            // null ], since the element handler writes null for the second entry.
            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                // Each element goes to the object handler, which writes either null or a complete
                // object, so the array stays valid JSON.
                DarkReferenceSerializeHandler(writer, value[i]);
            }
            // Closes the array; every path that opens it reaches this call.
            writer.WriteEndArray();
        }
        /// <summary>
        /// Exposes the type info for DarkReferenceAfter, using the same lazy lookup through Options
        /// as DarkReferenceArray and caching it in _DarkReferenceAfter.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReferenceAfter> DarkReferenceAfter
        {
            // The cast expects GetTypeInfo to return the generic JsonTypeInfo for
            // DarkReferenceAfter; any other type there would throw InvalidCastException.
            get => _DarkReferenceAfter ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReferenceAfter>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReferenceAfter));
        }

        /// <summary>
        /// Builds object metadata for DarkReferenceAfter, taking property descriptors from
        /// DarkReferenceAfterPropInit and writing through DarkReferenceAfterSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReferenceAfter> Create_DarkReferenceAfter(global::System.Text.Json.JsonSerializerOptions options)
        {
            // As with the array, metadata is built only when
            // TryGetTypeInfoForRuntimeCustomConverter does not supply the type info.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReferenceAfter>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReferenceAfter> jsonTypeInfo))
            {
                // Both creator delegates are null, so this metadata holds no way to construct a
                // DarkReferenceAfter while reading; properties come only from the initializer.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReferenceAfter>()
                {
                    // The initializer lambda ignores its own argument and calls
                    // DarkReferenceAfterPropInit with the options captured from this method, so
                    // properties are built from that options instance when the metadata asks for
                    // them.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DarkReferenceAfterPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = DarkReferenceAfterSerializeHandler
                };

                // CreateObjectInfo combines these values with the options into the type info used
                // for DarkReferenceAfter.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReferenceAfter>(options, objectInfo);
                // NumberHandling null leaves number handling for this type to the options'
                // defaults.
                jsonTypeInfo.NumberHandling = null;
            }
            // Tagging with this context lets the type info be recognized as coming from this
            // resolver, whichever branch produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
