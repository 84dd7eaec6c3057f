/*
 * Builds the protobuf reflection descriptor for measurement.proto once, and links each message it
 * describes to a C# class and that class's parser. The static constructor decodes an embedded
 * base64 payload into serialized descriptor bytes. It passes them to FromGeneratedCode along with
 * a tree of type infos, and the Descriptor property just returns the result. The linked types are
 * Sample, with nested Path, Point, Variable, Qualitative, Quantitative, DescriptorData and
 * Identifier types, plus the top-level DarkReference and WhiteReference, each holding Averages.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Jallavia.Breeze.Api.Settings
{

  /// <summary>Holder for reflection information generated from measurement.proto</summary>
    public static class MeasurementReflection
    {
        #region Descriptor

        /// <summary>File descriptor for measurement.proto</summary>
        public static pbr::FileDescriptor Descriptor
        {
            // The CLR runs the static constructor before this getter's first use, so the value
            // returned is already built.
            get
            {
                return descriptor;
            }
        }
        /// <summary>
        /// Written only by the static constructor and read only through Descriptor.
        /// </summary>
        private static pbr::FileDescriptor descriptor;

        /// <summary>
        /// The CLR runs this once, with thread safety, on first use of the class. If the payload or
        /// the type table fails to load, each later access throws TypeInitializationException.
        /// </summary>
        static MeasurementReflection()
        {
            // The pieces are concatenated into one base64 text before decoding, so splitting them
            // across lines does not change the bytes.
            byte[] descriptorData = global::System.Convert.FromBase64String(
                string.Concat(
                    "ChFtZWFzdXJlbWVudC5wcm90byKtBQoGU2FtcGxlEhgKB3NhbXBsZXMYASAD",
                    "KAsyBy5TYW1wbGUSJwoLaWRlbnRpZmllcnMYAiADKAsyEi5TYW1wbGUuSWRl",
                    "bnRpZmllchIbCgVwYXRocxgDIAMoCzIMLlNhbXBsZS5QYXRoEhAKCGF2ZXJh",
                    "Z2VzGAQgAygCEiMKCXZhcmlhYmxlcxgFIAMoCzIQLlNhbXBsZS5WYXJpYWJs",
                    "ZRIrCgtkZXNjcmlwdG9ycxgGIAMoCzIWLlNhbXBsZS5EZXNjcmlwdG9yRGF0",
                    "YRIUCgxzZWdtZW50YXRpb24YByABKAUahgEKBFBhdGgSIgoGcG9pbnRzGAEg",
                    "AygLMhIuU2FtcGxlLlBhdGguUG9pbnQSHwoEdHlwZRgCIAEoDjIRLlNhbXBs",
                    "ZS5QYXRoLlR5cGUaHQoFUG9pbnQSCQoBeBgBIAEoBRIJCgF5GAIgASgFIhoK",
                    "BFR5cGUSCAoERURHRRAAEggKBEhPTEUQARrnAQoIVmFyaWFibGUSDAoEbmFt",
                    "ZRgBIAEoCRIKCgJpZBgCIAEoBRIxCgtxdWFsaXRhdGl2ZRgDIAEoCzIcLlNh",
                    "bXBsZS5WYXJpYWJsZS5RdWFsaXRhdGl2ZRIzCgxxdWFudGl0YXRpdmUYBCAB",
                    "KAsyHS5TYW1wbGUuVmFyaWFibGUuUXVhbnRpdGF0aXZlGiwKC1F1YWxpdGF0",
                    "aXZlEhEKCWNsYXNzTmFtZRgBIAEoCRIKCgJpZBgCIAEoBRorCgxRdWFudGl0",
                    "YXRpdmUSDAoEdW5pdBgBIAEoCRINCgV2YWx1ZRgCIAEoAhorCg5EZXNjcmlw",
                    "dG9yRGF0YRIKCgJpZBgBIAEoBRINCgV2YWx1ZRgCIAEoAhopCgpJZGVudGlm",
                    "aWVyEgwKBG5hbWUYASABKAkSDQoFdmFsdWUYAiABKAkiIQoNRGFya1JlZmVy",
                    "ZW5jZRIQCghhdmVyYWdlcxgBIAMoAiIiCg5XaGl0ZVJlZmVyZW5jZRIQCghh",
                    "dmVyYWdlcxgBIAMoAkJeCitzZS5wcmVkaWt0ZXJhLmJyZWV6ZS5lbnRyeS5z",
                    "YW1wbGUuZ2VuZXJhdGVkQgxTYW1wbGVQcm90b3NQAaoCHlByZWRpa3RlcmEu",
                    "QnJlZXplLkFwaS5TZXR0aW5nc2IGcHJvdG8z"));
            // The empty array means no other proto files are imported. The type-info tree is
            // paired with the payload's messages by position: Sample with its nested types comes
            // first, then DarkReference, then WhiteReference. Each name array lists properties in
            // field order, for example Points then Type for Path, whose enum type is registered
            // next to them.
            descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
                new pbr::FileDescriptor[] { },
                new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
                    new pbr::GeneratedClrTypeInfo(typeof(Sample), Sample.Parser, new[]{ "Samples", "Identifiers", "Paths", "Averages", "Variables", "Descriptors", "Segmentation" }, null, null, null, new pbr::GeneratedClrTypeInfo[] {
                        new pbr::GeneratedClrTypeInfo(typeof(Sample.Types.Path), Sample.Types.Path.Parser, new[]{ "Points", "Type" }, null, new[]{ typeof(Sample.Types.Path.Types.Type) }, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(Sample.Types.Path.Types.Point), Sample.Types.Path.Types.Point.Parser, new[]{ "X", "Y" }, null, null, null, null)}),
                        new pbr::GeneratedClrTypeInfo(typeof(Sample.Types.Variable), Sample.Types.Variable.Parser, new[]{ "Name", "Id", "Qualitative", "Quantitative" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(Sample.Types.Variable.Types.Qualitative), Sample.Types.Variable.Types.Qualitative.Parser, new[]{ "ClassName", "Id" }, null, null, null, null),
                        new pbr::GeneratedClrTypeInfo(typeof(Sample.Types.Variable.Types.Quantitative), Sample.Types.Variable.Types.Quantitative.Parser, new[]{ "Unit", "Value" }, null, null, null, null)}),
                        new pbr::GeneratedClrTypeInfo(typeof(Sample.Types.DescriptorData), Sample.Types.DescriptorData.Parser, new[]{ "Id", "Value" }, null, null, null, null),
                        new pbr::GeneratedClrTypeInfo(typeof(Sample.Types.Identifier), Sample.Types.Identifier.Parser, new[]{ "Name", "Value" }, null, null, null, null)}),
                    new pbr::GeneratedClrTypeInfo(typeof(DarkReference), DarkReference.Parser, new[]{ "Averages" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(WhiteReference), WhiteReference.Parser, new[]{ "Averages" }, null, null, null, null)
                }));
        }
        #endregion

    }
}

#endregion Designer generated code
