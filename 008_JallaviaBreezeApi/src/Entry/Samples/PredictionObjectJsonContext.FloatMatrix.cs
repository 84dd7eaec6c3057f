/*
 * Supplies System.Text.Json metadata and direct write paths for FloatMatrix, FloatMatrix arrays
 * and DarkReference inside the PredictionObjectJsonContext resolver. Each Create_ method first
 * asks TryGetTypeInfoForRuntimeCustomConverter for type info. Only when that fails does it build
 * object or array metadata, and in both cases it then stamps this context as the originating
 * resolver. The FloatMatrix metadata describes six members, yet its write handler emits only Data
 * and MatrixArea, and the array handler reuses that per-element handler. The public
 * FloatMatrixArray and DarkReference properties resolve type info through Options once and cache
 * it in backing fields.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Entry.Measurements;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Util.Measure;
namespace Jallavia.Breeze.Api.Entry.Samples
{
    public partial class PredictionObjectJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the JsonTypeInfo for FloatMatrix, and whichever branch produces it, the result
        /// carries this context as OriginatingResolver.
        /// </summary>
        private JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix> Create_FloatMatrix(JsonSerializerOptions options)
        {
            // When the runtime converter lookup succeeds, its type info is used as is and none of
            // the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix> jsonTypeInfo))
            {
                // No creator or constructor metadata is supplied. Member metadata comes lazily
                // from FloatMatrixPropInit, whose lambda ignores its argument and uses the
                // captured options, and writes can take the direct FloatMatrixSerializeHandler
                // path.
                JsonObjectInfoValues<global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FloatMatrixPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = FloatMatrixSerializeHandler
                };

                // CreateObjectInfo combines the options with the values above into the typed
                // metadata for FloatMatrix.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix>(options, objectInfo);
                // Null number handling sets no override for this type, so the setting in the
                // options governs numbers.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set after either branch, so even type info from the converter lookup records this
            // context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the six FloatMatrix members in a fixed order: properties Data and MatrixArea
        /// at indexes 0 and 1, then fields Rows, Columns, Length and Matrix at 2 to 5. The array
        /// size of six must match the number of entries filled below.
        /// </summary>
        private static JsonPropertyInfo[] FloatMatrixPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

            // Data is read through its getter, but its setter throws InvalidOperationException, so
            // this metadata cannot assign Data when reading JSON. Its attribute provider looks up
            // the public or non-public instance property Data of type float[] with no index
            // parameters.
            var info0 = new JsonPropertyInfoValues<float[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix)obj).Data,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Data",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix).GetProperty("Data", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(float[]), global::System.Array.Empty<global::System.Type>(), null),
            };

            // CreatePropertyInfo binds each description to the same options instance the type info
            // uses.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            // MatrixArea has a getter but a null setter, so it can be written yet is never
            // assigned when reading.
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix)obj).MatrixArea,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MatrixArea",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix).GetProperty("MatrixArea", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Rows is a field, hence IsProperty is false and attributes come from a GetField
            // lookup. Like Columns and Length, it has a getter but no setter in this metadata.
            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix)obj).Rows,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Rows",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix).GetField("Rows", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix)obj).Columns,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Columns",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix).GetField("Columns", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            // Length is described as a long, unlike the int Rows and Columns.
            var info4 = new JsonPropertyInfoValues<long>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix)obj).Length,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Length",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix).GetField("Length", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Matrix is the only field here with a setter and holds a MathNet Matrix<float>. It is
            // described in the metadata but not written by FloatMatrixSerializeHandler.
            var info5 = new JsonPropertyInfoValues<MathNet.Numerics.LinearAlgebra.Matrix<float>>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix)obj).Matrix,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix)obj).Matrix = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Matrix",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix).GetField("Matrix", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        /// <summary>
        /// Writes a FloatMatrix directly. Null becomes a JSON null; otherwise it writes an object
        /// with Data's array through SingleArraySerializeHandler, followed by MatrixArea as a
        /// number. Rows, Columns, Length and Matrix are not written on this path. For example, Data
        /// {1.5, 2} with MatrixArea 2 gives an object whose Data member is a two-element array and
        /// whose MatrixArea member is 2.
        /// </summary>
        private void FloatMatrixSerializeHandler(Utf8JsonWriter writer, global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix? value)
        {
            if (value == null)
            {
                // Returning right after the null token keeps a null matrix from also opening an
                // object.
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // WritePropertyName leaves the writer expecting a value, which
            // SingleArraySerializeHandler then supplies for Data.
            writer.WritePropertyName(PropName_Data);
            SingleArraySerializeHandler(writer, value.Data);
            writer.WriteNumber(PropName_MatrixArea, value.MatrixArea);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Caches the array type info on first access via Options.GetTypeInfo, and later reads
        /// return the stored instance. The cast relies on Options returning the typed JsonTypeInfo
        /// for FloatMatrix[].
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix[]> FloatMatrixArray
        {
            get => _FloatMatrixArray ?? (_FloatMatrixArray = (JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix[]>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix[])));
        }

        /// <summary>
        /// Builds array metadata for FloatMatrix[] unless the runtime converter lookup already
        /// supplies type info. ObjectCreator is left null, and writes go through
        /// FloatMatrixArraySerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix[]> Create_FloatMatrixArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix[]>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix[]> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix[]> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = FloatMatrixArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes null for a null array and otherwise a JSON array in index order with one entry
        /// per element. An empty array yields [].
        /// </summary>
        private void FloatMatrixArraySerializeHandler(Utf8JsonWriter writer, global::Jallavia.Breeze.Api.Util.Matrix.FloatMatrix[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                // Every element, null ones included, goes through the single-matrix handler, so a
                // null element becomes null and array entries match standalone output.
                FloatMatrixSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Uses the same lazy caching as FloatMatrixArray, keyed on the DarkReference type and
        /// stored in _DarkReference.
        /// </summary>
        public JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference> DarkReference
        {
            get => _DarkReference ?? (_DarkReference = (JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference)));
        }

        /// <summary>
        /// Follows the FloatMatrix pattern for DarkReference, taking member metadata from
        /// DarkReferencePropInit and the direct write path from DarkReferenceSerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference> Create_DarkReference(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference>(options, out JsonTypeInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DarkReferencePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = DarkReferenceSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
