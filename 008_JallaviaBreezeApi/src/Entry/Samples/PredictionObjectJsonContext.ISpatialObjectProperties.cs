/*
 * Describes each property of ISpatialObject to System.Text.Json by hand, so
 * PredictionObjectJsonContext can read and write objects through that interface without
 * discovering members by reflection at run time. ISpatialObjectPropInit fills one
 * JsonPropertyInfoValues record per interface property, passes each with the caller's options to
 * JsonMetadataServices.CreatePropertyInfo, and returns the 17 results in a fixed-order array.
 * Every getter and setter casts the incoming object to ISpatialObject, so any implementing type is
 * handled the same way, and an object of another type fails with an InvalidCastException. Only
 * Resolution, Max, AxisPercentages and Sample get setters; the other thirteen properties are
 * read-only here. The directives below turn off nullable annotations and silence CS8669 for the
 * rest of the file.
 */
#nullable disable
#pragma warning disable CS8669
namespace Jallavia.Breeze.Api.Entry.Samples
{
    public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the property list for ISpatialObject against a given JsonSerializerOptions and
        /// returns a new array on each call. The options passed in are used when each property is
        /// created: naming policy, ignore rules and number handling all come from them, because
        /// every record below leaves those fields unset. The slot order fixes the order in which
        /// the properties are listed, and that is the order they are written in JSON: Path first,
        /// Attributes last.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ISpatialObjectPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of records filled below, indexes 0 to 16. Adding a
            // property without raising this size throws IndexOutOfRangeException on the new index.
            // Raising the size without filling the new slot leaves a null entry in the returned
            // array.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[17];
            // Path is typed RtPathList, and its converter comes from the options. The getter reads
            // the value off the interface with no null check. A null Path is written as JSON null
            // unless the options' default ignore condition drops nulls.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Util.Image.RtPathList>
            {
                // IsProperty, IsPublic and IsVirtual mark this as a public instance property
                // reached through an interface. Converter null means the options resolve the
                // converter from the property type. IgnoreCondition, HasJsonInclude,
                // IsExtensionData and NumberHandling at default defer to the options as well.
                // JsonPropertyName null means the JSON name is PropertyName passed through any
                // naming policy in the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Path,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Breeze.Api.Util.Image.RtPathList), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo combines the record with the options to build the runtime
            // property metadata. The type argument must match the record's generic type, here
            // RtPathList, or the call does not compile.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Jallavia.Breeze.Api.Util.Image.RtPathList>(options, info0);
            // CenterPoint is an RtPixelFloat with no setter. When deserializing, a CenterPoint key
            // in the JSON is skipped and the object keeps the value the implementation gives it.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).CenterPoint,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "CenterPoint",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("CenterPoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The AttributeProviderFactory above looks CenterPoint up by name and exact return
            // type. If the interface member is renamed or retyped, GetProperty returns null and no
            // attributes are found for this property.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Jallavia.Breeze.Api.Util.Image.RtPixelFloat>(options, info1);
            // BoundingBox follows the same read-only pattern with type RtRectangle. Its shape in
            // JSON depends on whatever converter the options resolve for RtRectangle.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.Util.Image.RtRectangle>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).BoundingBox,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "BoundingBox",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("BoundingBox", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Breeze.Api.Util.Image.RtRectangle), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 2 keeps BoundingBox third in output, after Path and CenterPoint.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Jallavia.Breeze.Api.Util.Image.RtRectangle>(options, info2);
            // Resolution is the first property with a setter, so a Resolution value in incoming
            // JSON is assigned through the interface cast. A non-numeric token, or a float literal
            // such as NaN that the options' number handling does not allow, raises a JsonException
            // before the setter runs.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Resolution,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Resolution = value,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Resolution",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("Resolution", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            // With NumberHandling left at default, Resolution is read from and written as a bare
            // JSON number unless the options allow quoted numbers.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info3);
            // Max is an int with a setter. A JSON number with a fraction, or one outside the int
            // range such as 3000000000, makes the read fail instead of being truncated or wrapped.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Max,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Max = value,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Max",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("Max", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 4 keeps Max ahead of the read-only size figures that follow.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);
            // PixelCount, Height, Width and Circumference are read-only ints, listed in that
            // order. Each is only written to JSON and never assigned on read.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).PixelCount,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "PixelCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("PixelCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // If PixelCount ever needs to round-trip, the record above needs a Setter lambda in
            // the same cast-and-assign form as Max, and the interface must expose a setter.
            // Otherwise the compile fails or the value stays ignored on read.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info5);
            // Height's getter casts and reads like the others, so its value in JSON is whatever
            // the implementing object reports at serialization time.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Height,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Height",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("Height", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Height fills slot 6 and Width fills slot 7, which puts Height before Width in the
            // output.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info6);
            // Width is read-only, so a Width value sent by a client does not change the object.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Width,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Width",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("Width", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 7 ends the run of Height and Width, and slot 8 starts the Circumference record.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info7);
            // Circumference is read-only. Its AttributeProviderFactory asks for an int property,
            // so changing its type on the interface without changing the typeof here makes the
            // attribute lookup return null.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Circumference,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Circumference",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("Circumference", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 8 completes the four integer size properties that follow Max.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info8);
            // Regularity starts a run of read-only floats: Regularity, Roundness, Orientation, D1
            // and D2. A NaN or infinite value is written only if the options' number handling
            // allows named floating-point literals; otherwise writing throws.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Regularity,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Regularity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("Regularity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Regularity, Roundness and Orientation fill slots 9 to 11 in that order.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info9);
            // Roundness follows the same float pattern, with no setter, so it is output only.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Roundness,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Roundness",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("Roundness", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Roundness at slot 10 stays between Regularity and Orientation.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info10);
            // Orientation is read-only as well, and its float value is written exactly as the
            // getter returns it, with no rounding or unit change here.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Orientation,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Orientation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("Orientation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            // After Orientation, the next two slots hold D1 and D2.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info11);
            // D1 is taken by name from the interface and written under the name D1, or under that
            // name adjusted by the options' naming policy.
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).D1,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "D1",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("D1", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            // D1 takes slot 12 and D2 takes slot 13.
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info12);
            // D2 is the last of the read-only floats and has the same NaN and infinity rule as
            // Regularity.
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).D2,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "D2",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("D2", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 13 closes the float run, and the remaining three slots hold object-typed
            // properties.
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info13);
            // AxisPercentages is typed by the nested AxisPercentages type inside
            // AxisPercentageSegmentation, and it has a setter. On read, the options' converter for
            // that type builds a new value and assigns it through the interface cast, replacing
            // any existing one.
            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).AxisPercentages,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).AxisPercentages = value,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "AxisPercentages",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("AxisPercentages", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The generic argument here and the typeof in the attribute lookup both name the
            // nested type, and both must change if that type is moved.
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.AxisPercentageSegmentation.AxisPercentages>(options, info14);
            // Sample is written without a namespace, so it binds to whatever the name Sample
            // resolves to within Jallavia.Breeze.Api.Entry.Samples. It is settable, so incoming
            // JSON can replace the object's Sample.
            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<Sample>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Sample,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Sample = value,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Sample",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("Sample", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Sample), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Sample is serialized through the options' converter for its type, so its own members
            // are written as a nested JSON object or value under the Sample key.
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<Sample>(options, info15);
            // Attributes is a string-to-string Dictionary with no setter. It is written as a JSON
            // object whose values are strings. By default a read-only property is skipped on read,
            // so an Attributes object in incoming JSON is not applied unless the options are
            // configured to fill existing collections.
            var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject),
                Converter = null,
                Getter = static obj => ((global::Jallavia.Breeze.Api.Util.Image.ISpatialObject)obj).Attributes,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = default,
                IsExtensionData = default,
                NumberHandling = default,
                PropertyName = "Attributes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Util.Image.ISpatialObject).GetProperty("Attributes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.Dictionary<string, string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Attributes takes the last slot, index 16, so the array is full at its declared
            // length of 17.
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, string>>(options, info16);
            // Returns the filled array to the caller. No entry is null as long as the 17
            // assignments above stay in step with the declared length.
            return properties;
        }
    }
}
