#nullable enable

#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but never used
#pragma warning disable CS8597 // Thrown value may be null
#pragma warning disable CA1031 // Do not catch general exception types
#pragma warning disable CA1303 // Do not pass literals as localized parameters

namespace Jallavia.Breeze.Api.Entry.Samples
{
    public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Client.Core.Visualization> Create_Visualization(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Client.Core.Visualization>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Client.Core.Visualization>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Client.Core.Visualization> objectInfo = new()
                {
                    ObjectCreator = () => new global::Jallavia.Breeze.Client.Core.Visualization(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => VisualizationPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Jallavia.Breeze.Client.Core.Visualization).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = VisualizationSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Client.Core.Visualization>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] VisualizationPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Client.Core.Visualization),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Client.Core.Visualization)obj).Direction,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Client.Core.Visualization)obj).Direction = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Direction",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Client.Core.Visualization).GetProperty("Direction", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Client.Core.Visualization),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Client.Core.Visualization)obj).HorizontalDirection,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Client.Core.Visualization)obj).HorizontalDirection = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "HorizontalDirection",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Client.Core.Visualization).GetProperty("HorizontalDirection", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Client.Core.Visualization),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Client.Core.Visualization)obj).VerticalDirection,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Client.Core.Visualization)obj).VerticalDirection = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "VerticalDirection",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Client.Core.Visualization).GetProperty("VerticalDirection", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            return properties;
        }

        private void VisualizationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Client.Core.Visualization? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_Direction, value.Direction);
            writer.WriteString(PropName_HorizontalDirection, value.HorizontalDirection);
            writer.WriteString(PropName_VerticalDirection, value.VerticalDirection);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.ByteOrder> ByteOrder
        {
            get => _ByteOrder ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.ByteOrder>)Options.GetTypeInfo(typeof(global::Jallavia.Hardware.Device.Devices.Cameras.ByteOrder));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.ByteOrder> Create_ByteOrder(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Hardware.Device.Devices.Cameras.ByteOrder>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.ByteOrder>? jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Jallavia.Hardware.Device.Devices.Cameras.ByteOrder>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Jallavia.Hardware.Device.Devices.Cameras.ByteOrder>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.CameraCaptureType> CameraCaptureType
        {
            get => _CameraCaptureType ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.CameraCaptureType>)Options.GetTypeInfo(typeof(global::Jallavia.Hardware.Device.Devices.Cameras.CameraCaptureType));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.CameraCaptureType> Create_CameraCaptureType(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Hardware.Device.Devices.Cameras.CameraCaptureType>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.CameraCaptureType>? jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Jallavia.Hardware.Device.Devices.Cameras.CameraCaptureType>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Jallavia.Hardware.Device.Devices.Cameras.CameraCaptureType>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.CameraRuntimeEvent> CameraRuntimeEvent
        {
            get => _CameraRuntimeEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.CameraRuntimeEvent>)Options.GetTypeInfo(typeof(global::Jallavia.Hardware.Device.Devices.Cameras.CameraRuntimeEvent));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.CameraRuntimeEvent> Create_CameraRuntimeEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Hardware.Device.Devices.Cameras.CameraRuntimeEvent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.CameraRuntimeEvent>? jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Jallavia.Hardware.Device.Devices.Cameras.CameraRuntimeEvent>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Jallavia.Hardware.Device.Devices.Cameras.CameraRuntimeEvent>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.DataBuffer> DataBuffer
        {
            get => _DataBuffer ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.DataBuffer>)Options.GetTypeInfo(typeof(global::Jallavia.Hardware.Device.Devices.Cameras.DataBuffer));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.DataBuffer> Create_DataBuffer(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Hardware.Device.Devices.Cameras.DataBuffer>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Hardware.Device.Devices.Cameras.DataBuffer>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Hardware.Device.Devices.Cameras.DataBuffer> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DataBufferPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = DataBufferSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Jallavia.Hardware.Device.Devices.Cameras.DataBuffer>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
