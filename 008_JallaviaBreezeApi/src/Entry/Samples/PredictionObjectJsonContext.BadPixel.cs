/*
 * Describes JSON metadata for two types to System.Text.Json, so they can be serialized without
 * reflecting over their members at run time. For BadPixel, one method builds per-property
 * descriptors with typed getters and setters, and a separate handler writes all six integer fields
 * straight to a Utf8JsonWriter. For ICamera, a lazily cached property asks Options for the type
 * info, and the factory method builds that info when no runtime custom converter claims the type.
 * The property descriptors are used when the serializer works from metadata, while the handler is
 * a direct write path.
 */
using Jallavia.Breeze.Api.Entry.Jobs.PredictorGenerator;
using Jallavia.Breeze.Api.Entry.Jobs.PredictorPerformance;
using Jallavia.Breeze.Api.Entry.Jobs.PredictorTransfer;
using Jallavia.Breeze.Api.Entry.Jobs.Report;
using Jallavia.Breeze.Api.Entry.Jobs.Scan;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Models;
using Jallavia.Breeze.Api.Entry.Models.Scan;
using Jallavia.Breeze.Api.Entry.Types.Enums;
using Jallavia.Breeze.Api.Entry.Types.Predictors;
using Jallavia.Breeze.Api.Entry.Types.Productions;
using Jallavia.Breeze.Types;
using Jallavia.Breeze.Types.Locators;
using Jallavia.Breeze.Types.Pictures;
using Jallavia.Hardware.Device.Devices.Cameras;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;



namespace Jallavia.Breeze.Api.Entry.Samples
{
   
   

    public partial class PredictionObjectJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Builds six int descriptors in the fixed order X, Y, XLeft, XRight, YUp, YDown, each
        /// bound to the given options, and returns them as an array in that order.
        /// </summary>
        private static JsonPropertyInfo[] BadPixelPropInit(JsonSerializerOptions options)
        {
            // Getter and Setter cast the boxed object to BadPixel, so passing any other type
            // throws InvalidCastException. A null Converter leaves the int converter to come from
            // the options. A null JsonPropertyName means the JSON name derives from PropertyName.
            var propInfo1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ZalneTiaHelper.BadPixel),
                Converter = null,
                Getter = static obj => ((ZalneTiaHelper.BadPixel)obj).X,
                Setter = static (obj, value) => ((ZalneTiaHelper.BadPixel)obj).X = value,
                AttributeProviderFactory = static () => typeof(ZalneTiaHelper.BadPixel).GetProperty("X", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), [], null),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "X",
                JsonPropertyName = null
            };
            // Turns the plain descriptor into a JsonPropertyInfo tied to these options.
            var info0 = JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo1);

            // Same shape as the X descriptor; only the name and the accessors differ.
            var propInfo2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ZalneTiaHelper.BadPixel),
                Converter = null,
                Getter = static obj => ((ZalneTiaHelper.BadPixel)obj).Y,
                Setter = static (obj, value) => ((ZalneTiaHelper.BadPixel)obj).Y = value,
                AttributeProviderFactory = static () => typeof(ZalneTiaHelper.BadPixel).GetProperty("Y", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), [], null),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Y",
                JsonPropertyName = null
            };
            var info1 = JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo2);

            // Descriptor for XLeft, built the same way as X and Y.
            var propInfo3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ZalneTiaHelper.BadPixel),
                Converter = null,
                Getter = static obj => ((ZalneTiaHelper.BadPixel)obj).XLeft,
                Setter = static (obj, value) => ((ZalneTiaHelper.BadPixel)obj).XLeft = value,
                AttributeProviderFactory = static () => typeof(ZalneTiaHelper.BadPixel).GetProperty("XLeft", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), [], null),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "XLeft",
                JsonPropertyName = null
            };
            var info2 = JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo3);

            // Descriptor for XRight, built the same way.
            var propInfo4 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ZalneTiaHelper.BadPixel),
                Converter = null,
                Getter = static obj => ((ZalneTiaHelper.BadPixel)obj).XRight,
                Setter = static (obj, value) => ((ZalneTiaHelper.BadPixel)obj).XRight = value,
                AttributeProviderFactory = static () => typeof(ZalneTiaHelper.BadPixel).GetProperty("XRight", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), [], null),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "XRight",
                JsonPropertyName = null
            };
            var info3 = JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo4);

            // Descriptor for YUp, built the same way.
            var propInfo5 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ZalneTiaHelper.BadPixel),
                Converter = null,
                Getter = static obj => ((ZalneTiaHelper.BadPixel)obj).YUp,
                Setter = static (obj, value) => ((ZalneTiaHelper.BadPixel)obj).YUp = value,
                AttributeProviderFactory = static () => typeof(ZalneTiaHelper.BadPixel).GetProperty("YUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), [], null),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "YUp",
                JsonPropertyName = null
            };
            var info4 = JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo5);

            // Descriptor for YDown, built the same way.
            var propInfo6 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ZalneTiaHelper.BadPixel),
                Converter = null,
                Getter = static obj => ((ZalneTiaHelper.BadPixel)obj).YDown,
                Setter = static (obj, value) => ((ZalneTiaHelper.BadPixel)obj).YDown = value,
                AttributeProviderFactory = static () => typeof(ZalneTiaHelper.BadPixel).GetProperty("YDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), [], null),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "YDown",
                JsonPropertyName = null
            };
            var info5 = JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo6);

            // Array order matches declaration order above, which sets the order of the property
            // metadata.
            return [info0, info1, info2, info3, info4, info5];
        }

        /// <summary>
        /// Writes a BadPixel directly, without consulting per-property metadata: a null reference
        /// becomes a JSON null, anything else becomes one object with six numeric members.
        /// </summary>
        private void BadPixelSerializeHandler(Utf8JsonWriter writer, ZalneTiaHelper.BadPixel? value)
        {
            // Returning after WriteNullValue keeps the object start and end markers from being
            // written for a missing value.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // All six members are always written in this fixed order, and their keys come from the
            // PropName_ members, not from a naming policy. For example, X=3, Y=5, XLeft=2,
            // XRight=4, YUp=4, YDown=6 yields six number members in that order.
            writer.WriteStartObject();
            writer.WriteNumber(PropName_X, value.X);
            writer.WriteNumber(PropName_Y, value.Y);
            writer.WriteNumber(PropName_XLeft, value.XLeft);
            writer.WriteNumber(PropName_XRight, value.XRight);
            writer.WriteNumber(PropName_YUp, value.YUp);
            writer.WriteNumber(PropName_YDown, value.YDown);
            writer.WriteEndObject();
        }


        /// <summary>
        /// The first get resolves the info through Options and caches it in _ICamera, and later
        /// gets return the cached instance. The cast requires the resolver to hand back a
        /// JsonTypeInfo&lt;ICamera&gt;.
        /// </summary>
        public JsonTypeInfo<ICamera> ICamera
        {
            get => _ICamera ??= (JsonTypeInfo<ICamera>)Options.GetTypeInfo(typeof(ICamera));
        }

        /// <summary>
        /// Prefers a custom converter registered on the options at run time, and otherwise builds
        /// object metadata from the descriptor below.
        /// </summary>
        private JsonTypeInfo<ICamera> Create_ICamera(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ICamera>(options, out JsonTypeInfo<ICamera> jsonTypeInfo))
            {
                // Both creator delegates are null, so this metadata supplies no way to construct
                // an ICamera when reading.
                var objectInfo = new JsonObjectInfoValues<ICamera>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ICameraPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = ICameraSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ICamera>(options, objectInfo);
                // Default number handling means the type adds no special number handling of its
                // own.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set on both branches, so the converter-backed info and the built info both record
            // this context as their source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
