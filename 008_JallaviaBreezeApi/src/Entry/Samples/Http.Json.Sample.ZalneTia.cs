/*
 * Supplies System.Text.Json source-generation metadata for the RawFile, RefFrame and RtReference
 * types, and suppresses the missing-XML-doc warning for its public members. The RefFrame and
 * RtReference properties ask Options for their JsonTypeInfo once and cache it in backing fields.
 * Create_RefFrame and Create_RtReference build object contracts when
 * TryGetTypeInfoForRuntimeCustomConverter returns false. Those contracts combine a creator, a
 * member table from a PropInit method, an optional constructor parameter table and a fast-path
 * serialize handler. RawFile's member table and writer are defined here as well, and its writer
 * passes the nested header value to ZalneTiaHeaderSerializeHandler. Member slots, constructor
 * parameter positions and creator argument indexes are matched by number, so they must stay
 * aligned.
 */
#pragma warning disable CS1591

namespace Jallavia.Breeze.Api.Entry.Samples
{
    public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        #region Type Info Properties

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.References.RefFrame> RefFrame
        {
            // The ??= operator calls Options.GetTypeInfo only while _RefFrame is null. The first
            // read casts the result to the generic JsonTypeInfo<RefFrame> and stores it, and every
            // later read returns that stored instance without asking Options again.
            get => _RefFrame ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.References.RefFrame>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Util.References.RefFrame));
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.References.RtReference> RtReference
        {
            // Uses the same lazy pattern as RefFrame: the first read resolves and casts the
            // contract, and later reads return the value cached in _RtReference.
            get => _RtReference ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.References.RtReference>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Util.References.RtReference));
        }

        #endregion Type Info Properties
        /// <summary>
        /// Builds RawFile's member table. Slot i receives the contract built from info i, so the
        /// slot numbers fix the order of the metadata. The first six entries have Setter = null and
        /// are read-only through this metadata.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RawFilePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length 7 must equal the number of info blocks below. An extra block would throw
            // IndexOutOfRangeException at its assignment, and a missing one would leave a null
            // slot.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            // Each block pairs the member's CLR type, here string, with a static getter that casts
            // the untyped instance back to RawFile.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // IsProperty true marks a C# property, which is why the attribute factory uses
                // GetProperty. JsonPropertyName null means no explicit JSON name is given, so the
                // name comes from PropertyName under the options' naming policy.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Raw.RawFile)obj).File,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "File",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile).GetProperty("File", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo turns the value bag into a JsonPropertyInfo bound to the options
            // passed into this method.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Raw.RawFile)obj).HeaderFile,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HeaderFile",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile).GetProperty("HeaderFile", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Folder, and FileName and Ext after it, follow the same read-only string pattern as
            // File. Only the getter target and the name strings differ.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Raw.RawFile)obj).Folder,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Folder",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile).GetProperty("Folder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Raw.RawFile)obj).FileName,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FileName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile).GetProperty("FileName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Raw.RawFile)obj).Ext,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ext",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile).GetProperty("Ext", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Exists is the only bool member. Its attribute lookup passes typeof(bool), so the
            // reflected property must return exactly that type to be found.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Raw.RawFile)obj).Exists,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Exists",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile).GetProperty("Exists", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // The property type is ZalneTiaHeader, so the attribute lookup below uses that type to
            // select the matching property.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader>
            {
                // This is the only RawFile entry with a Setter, so ZalneTiaHeader is the one
                // member that can be assigned through this metadata after the object exists.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Raw.RawFile)obj).ZalneTiaHeader,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Raw.RawFile)obj).ZalneTiaHeader = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ZalneTiaHeader",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Raw.RawFile).GetProperty("ZalneTiaHeader", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHeader), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            return properties;
        }

        /// <summary>
        /// Fast-path writer for RawFile. It writes members in the same order as RawFilePropInit, so
        /// the JSON member order is File, HeaderFile, Folder, FileName, Ext, Exists and then
        /// ZalneTiaHeader.
        /// </summary>
        private void RawFileSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.Util.Raw.RawFile? value)
        {
            // A null RawFile becomes the JSON literal null, and the method returns before any
            // object is started.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Utf8JsonWriter.WriteString writes JSON null when the string value is null. A RawFile
            // whose File is null therefore still produces a File member.
            writer.WriteString(PropName_File, value.File);
            writer.WriteString(PropName_HeaderFile, value.HeaderFile);
            writer.WriteString(PropName_Folder, value.Folder);
            writer.WriteString(PropName_FileName, value.FileName);
            writer.WriteString(PropName_Ext, value.Ext);
            writer.WriteBoolean(PropName_Exists, value.Exists);
            // The name is written here and the value is produced by
            // ZalneTiaHeaderSerializeHandler. Inside an object the writer needs a property name
            // before each value, so these two calls must stay in this order.
            writer.WritePropertyName(PropName_ZalneTiaHeader);
            ZalneTiaHeaderSerializeHandler(writer, value.ZalneTiaHeader);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists one constructor parameter for RawFile: a string named rawFile at position 0. It
        /// has no default value and is marked as allowing null.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RawFileCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "rawFile",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// Returns the RefFrame contract. When TryGetTypeInfoForRuntimeCustomConverter returns
        /// false, a contract is built that creates RefFrame through its four-argument constructor.
        /// Otherwise the info that method outputs is used unchanged.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.References.RefFrame> Create_RefFrame(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Util.References.RefFrame>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.References.RefFrame> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.Util.References.RefFrame>
                {
                    // The creator reads args by index, casting args[0] to args[2] to RtFrame and
                    // unboxing args[3] to float. These indexes must match the Position values in
                    // RefFrameCtorParamInit. For example, if the JSON supplies only minRefFrame
                    // and oneDivAbsRefFrame, the defaults fill args[2] with null and args[3] with
                    // 0f, giving new RefFrame(min, oneDiv, null, 0f).
                    ObjectWithParameterizedConstructorCreator = args => new global::Jallavia.Breeze.Api.Util.References.RefFrame((global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame)args[0], (global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame)args[1], (global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame)args[2], (float)args[3]),
                    PropertyMetadataInitializer = _ => RefFramePropInit(options),
                    ConstructorParameterMetadataInitializer = RefFrameCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.References.RefFrame).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new[] { typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame), typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame), typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame), typeof(float) }, null),
                    SerializeHandler = RefFrameSerializeHandler,
                };

                // CreateObjectInfo combines the creator, both initializers, the attribute factory
                // and the serialize handler into the typed contract for these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.Util.References.RefFrame>(options, objectInfo);
                // Null NumberHandling sets no type-level override, so number handling for RefFrame
                // comes from the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // This assignment sits outside the if, so a contract returned by
            // TryGetTypeInfoForRuntimeCustomConverter is also tagged with this context as its
            // resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds RefFrame's five member entries. All of them are fields (IsProperty false), which
        /// is why each attribute factory uses GetField rather than GetProperty.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RefFramePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length 5 must match the five info blocks that fill slots 0 to 4.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.References.RefFrame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.References.RefFrame)obj).MinRefFrame,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MinRefFrame",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.References.RefFrame).GetField("MinRefFrame", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // OneDivAbsRefFrame and MinAfterRefFrame repeat the MinRefFrame pattern: an
            // RtFrame-typed field with a getter and no Setter.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.References.RefFrame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.References.RefFrame)obj).OneDivAbsRefFrame,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OneDivAbsRefFrame",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.References.RefFrame).GetField("OneDivAbsRefFrame", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.References.RefFrame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.References.RefFrame)obj).MinAfterRefFrame,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MinAfterRefFrame",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.References.RefFrame).GetField("MinAfterRefFrame", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // WhiteTemperature is the only float member. Its name differs from the constructor
            // parameter temperature, which also has type float and sits at position 3.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.References.RefFrame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.References.RefFrame)obj).WhiteTemperature,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WhiteTemperature",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.References.RefFrame).GetField("WhiteTemperature", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame>
            {
                // TempAdjustmentMatrix is typed RtFrame. Unlike the other four fields it has a
                // Setter, so it can be assigned after the constructor has run.
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.References.RefFrame),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.References.RefFrame)obj).TempAdjustmentMatrix,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.References.RefFrame)obj).TempAdjustmentMatrix = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TempAdjustmentMatrix",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.References.RefFrame).GetField("TempAdjustmentMatrix", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        /// <summary>
        /// Fast-path writer for RefFrame. A null reference is written as the JSON literal null, and
        /// the method returns before WriteStartObject.
        /// </summary>
        private void RefFrameSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.Util.References.RefFrame? value)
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
        /// Constructor parameter table in position order 0 to 3. minRefFrame and oneDivAbsRefFrame
        /// have no default value. minAfterRefFrame defaults to null.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RefFrameCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "minRefFrame",
                ParameterType = typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "oneDivAbsRefFrame",
                ParameterType = typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "minAfterRefFrame",
                ParameterType = typeof(global::Jallavia.Breeze.Api.RealTime.Frames.RtFrame),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // temperature is marked IsNullable false because float is a value type. Its
                // DefaultValue 0f is stored boxed and later unboxed by the (float)args[3] cast in
                // Create_RefFrame, so it must stay a float literal; a boxed int or double would
                // throw InvalidCastException there.
                Name = "temperature",
                ParameterType = typeof(float),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = 0f,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Returns the RtReference contract. Unlike RefFrame, it is created through a parameterless
        /// constructor, and the parameterized creator and constructor parameter initializer are
        /// left null.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.References.RtReference> Create_RtReference(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Util.References.RtReference>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Util.References.RtReference> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.Util.References.RtReference>
                {
                    // ObjectCreator calls new RtReference() first, and members are then populated
                    // from the entries RtReferencePropInit returns. The attribute factory looks up
                    // that same constructor by passing an empty parameter type list.
                    ObjectCreator = () => new global::Jallavia.Breeze.Api.Util.References.RtReference(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RtReferencePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.References.RtReference).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = RtReferenceSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.Util.References.RtReference>(options, objectInfo);
                // As for RefFrame, null NumberHandling leaves number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // As in Create_RefFrame, the resolver tag is applied to the contract from either
            // branch.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}

#pragma warning restore CS1591
