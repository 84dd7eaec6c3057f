// The measurement.proto message Sample and its nested types, written by hand in the style of
// References.cs from the message, field and nested-type names that MeasurementReflection.cs lists;
// fields are numbered in the order listed there.
using System;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using pbr = global::Google.Protobuf.Reflection;

namespace Jallavia.Breeze.Api.Settings
{
#region Messages
/// <summary>
/// A segmented sample with its child samples, identifiers, outline paths, average profile, variable values and descriptor values.
/// </summary>
public sealed class Sample : IMessage<Sample>, IEquatable<Sample>
{
    /// <summary>
    /// The one parser that Parser hands out. Its factory makes an empty Sample, and the parser then
    /// merges the input into it through MergeFrom(CodedInputStream) below. The samples codec also
    /// uses it to read child samples.
    /// </summary>
    private static readonly MessageParser<Sample> _parser = new MessageParser<Sample>(() => new Sample());
    /// <summary>
    /// Fields read with a tag this message does not handle are kept here instead of being dropped.
    /// WriteTo writes them out again, and Equals and GetHashCode take them into account. The field
    /// stays null until the first such field is met.
    /// </summary>
    private UnknownFieldSet _unknownFields;

    /// <summary>
    /// DebuggerNonUserCode on these members lets a debugger in Just My Code mode step over them
    /// instead of into them.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    public static MessageParser<Sample> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public static MessageDescriptor Descriptor {
        // Index 0 ties this class to the first message type of the file descriptor in
        // MeasurementReflection. That index must match where Sample stands among the message types
        // there, or reflection and JSON formatting would describe this class with another
        // message's fields.
        get { return MeasurementReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    MessageDescriptor IMessage.Descriptor {
        // The explicit interface member returns the same static descriptor. Code that only holds
        // an IMessage, such as the JSON formatter, then sees the same field list as code that
        // names Sample.
        get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public Sample() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public Sample(Sample other) : this() {
        // Each repeated field is cloned into a new list, so adding to or removing from the copy's
        // lists leaves the lists of other unchanged.
        samples_ = other.samples_.Clone();
        identifiers_ = other.identifiers_.Clone();
        paths_ = other.paths_.Clone();
        averages_ = other.averages_.Clone();
        variables_ = other.variables_.Clone();
        descriptors_ = other.descriptors_.Clone();
        // Segmentation is a plain int, so plain assignment copies it.
        segmentation_ = other.segmentation_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public Sample Clone() {
        // Clone goes through the copy constructor, so it inherits the same rules: new lists for
        // every repeated field and a cloned unknown-field set.
        return new Sample(this);
    }

    /// <summary>Field number for the "samples" field.</summary>
    public const int SamplesFieldNumber = 1;
    /// <summary>
    /// Tag 10 is field 1 with wire type 2 (1 &lt;&lt; 3 | 2 = 10), so each child is written as its
    /// own length-prefixed message. Because reading uses Sample.Parser, every child is a full
    /// Sample with its own children, nested to any depth.
    /// </summary>
    private static readonly FieldCodec<global::Jallavia.Breeze.Api.Settings.Sample> _repeated_samples_codec
        = FieldCodec.ForMessage(10, global::Jallavia.Breeze.Api.Settings.Sample.Parser);
    /// <summary>
    /// The list is readonly and is never replaced, only filled. Callers add children to Samples in
    /// place, and MergeFrom appends to it.
    /// </summary>
    private readonly RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample> samples_ = new RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    public RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample> Samples {
        get { return samples_; }
    }

    /// <summary>Field number for the "identifiers" field.</summary>
    public const int IdentifiersFieldNumber = 2;
    /// <summary>
    /// Tag 18 is field 2 with wire type 2 (2 &lt;&lt; 3 | 2). Each identifier goes out as a
    /// length-prefixed nested message, read back with Identifier.Parser.
    /// </summary>
    private static readonly FieldCodec<global::Jallavia.Breeze.Api.Settings.Sample.Types.Identifier> _repeated_identifiers_codec
        = FieldCodec.ForMessage(18, global::Jallavia.Breeze.Api.Settings.Sample.Types.Identifier.Parser);
    private readonly RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.Identifier> identifiers_ = new RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.Identifier>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    public RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.Identifier> Identifiers {
        get { return identifiers_; }
    }

    /// <summary>Field number for the "paths" field.</summary>
    public const int PathsFieldNumber = 3;
    /// <summary>
    /// Tag 26 is field 3 with wire type 2 (3 &lt;&lt; 3 | 2). Each outline path is one nested
    /// message that carries its own list of points.
    /// </summary>
    private static readonly FieldCodec<global::Jallavia.Breeze.Api.Settings.Sample.Types.Path> _repeated_paths_codec
        = FieldCodec.ForMessage(26, global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Parser);
    private readonly RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.Path> paths_ = new RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.Path>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    public RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.Path> Paths {
        get { return paths_; }
    }

    /// <summary>Field number for the "averages" field.</summary>
    public const int AveragesFieldNumber = 4;
    /// <summary>
    /// Tag 34 is field 4 with wire type 2 (4 &lt;&lt; 3 | 2), so the floats are written packed: one
    /// tag, one length, then 4 bytes per value. For example, three averages take 1 tag byte, 1
    /// length byte and 12 data bytes, 14 bytes in all.
    /// </summary>
    private static readonly FieldCodec<float> _repeated_averages_codec
        = FieldCodec.ForFloat(34);
    /// <summary>
    /// The average profile as a flat list of floats, kept in the order it is added or read.
    /// </summary>
    private readonly RepeatedField<float> averages_ = new RepeatedField<float>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    public RepeatedField<float> Averages {
        get { return averages_; }
    }

    /// <summary>Field number for the "variables" field.</summary>
    public const int VariablesFieldNumber = 5;
    /// <summary>
    /// Tag 42 is field 5 with wire type 2 (5 &lt;&lt; 3 | 2). Each variable value is one nested
    /// Variable message.
    /// </summary>
    private static readonly FieldCodec<global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable> _repeated_variables_codec
        = FieldCodec.ForMessage(42, global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Parser);
    private readonly RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable> variables_ = new RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    public RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable> Variables {
        get { return variables_; }
    }

    /// <summary>Field number for the "descriptors" field.</summary>
    public const int DescriptorsFieldNumber = 6;
    /// <summary>
    /// Tag 50 is field 6 with wire type 2 (6 &lt;&lt; 3 | 2). Each descriptor result is one nested
    /// DescriptorData message.
    /// </summary>
    private static readonly FieldCodec<global::Jallavia.Breeze.Api.Settings.Sample.Types.DescriptorData> _repeated_descriptors_codec
        = FieldCodec.ForMessage(50, global::Jallavia.Breeze.Api.Settings.Sample.Types.DescriptorData.Parser);
    private readonly RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.DescriptorData> descriptors_ = new RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.DescriptorData>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    public RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.DescriptorData> Descriptors {
        get { return descriptors_; }
    }

    /// <summary>Field number for the "segmentation" field.</summary>
    public const int SegmentationFieldNumber = 7;
    /// <summary>
    /// Zero is the default and counts as unset. It is not written, not mixed into the hash, and not
    /// copied over another value by MergeFrom.
    /// </summary>
    private int segmentation_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    public int Segmentation {
        get { return segmentation_; }
        set {
            // There is no range check, so any int, negative ones included, is stored as given.
            segmentation_ = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override bool Equals(object other) {
        // The "as" cast turns any object that is not a Sample, and null, into null. The typed
        // Equals then returns false for it.
        return Equals(other as Sample);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public bool Equals(Sample other) {
        if (ReferenceEquals(other, null)) {
            return false;
        }
        if (ReferenceEquals(other, this)) {
            return true;
        }
        // RepeatedField equality compares entry by entry in order. Two samples holding the same
        // children in another order are therefore not equal.
        if(!samples_.Equals(other.samples_)) return false;
        if(!identifiers_.Equals(other.identifiers_)) return false;
        if(!paths_.Equals(other.paths_)) return false;
        if(!averages_.Equals(other.averages_)) return false;
        if(!variables_.Equals(other.variables_)) return false;
        if(!descriptors_.Equals(other.descriptors_)) return false;
        // Segmentation is compared by value. It is the last known field checked before the unknown
        // fields.
        if (Segmentation != other.Segmentation) return false;
        // The static object.Equals counts two null sets as equal. A message that carried
        // unrecognized fields is not equal to one with the same known fields and none.
        return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override int GetHashCode() {
        // The hash starts at 1 and XORs in the hash of each field. Fields at their default are
        // left out, just as WriteTo leaves them out, so messages that Equals finds equal get the
        // same hash.
        int hash = 1;
        // Hashes of repeated fields come from their entries, so adding a child changes the hash. A
        // Sample used as a dictionary key must not be changed while it is in the dictionary.
        hash ^= samples_.GetHashCode();
        hash ^= identifiers_.GetHashCode();
        hash ^= paths_.GetHashCode();
        hash ^= averages_.GetHashCode();
        hash ^= variables_.GetHashCode();
        hash ^= descriptors_.GetHashCode();
        // A zero Segmentation is skipped, in line with WriteTo and MergeFrom, which treat zero as
        // unset.
        if (Segmentation != 0) hash ^= Segmentation.GetHashCode();
        if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override string ToString() {
        // ToDiagnosticString gives JSON text of every field, which is easier to read in logs than
        // the binary form.
        return JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void WriteTo(CodedOutputStream output) {
        // Fields are written in ascending field-number order. An empty repeated field writes
        // nothing at all, not even its tag.
        samples_.WriteTo(output, _repeated_samples_codec);
        identifiers_.WriteTo(output, _repeated_identifiers_codec);
        paths_.WriteTo(output, _repeated_paths_codec);
        averages_.WriteTo(output, _repeated_averages_codec);
        variables_.WriteTo(output, _repeated_variables_codec);
        descriptors_.WriteTo(output, _repeated_descriptors_codec);
        // Zero is skipped, and a reader that finds no tag 56 leaves Segmentation at 0, so the
        // value survives a round trip.
        if (Segmentation != 0) {
            // Tag 56 is field 7 with wire type 0 (7 << 3 | 0): the value follows as a varint.
            output.WriteRawTag(56);
            // WriteInt32 writes a negative value as a 10-byte sign-extended varint. For example,
            // -1 takes 10 bytes, while 1 takes 1 byte.
            output.WriteInt32(Segmentation);
        }
        if (_unknownFields != null) {
            // Unknown fields are appended after all known fields, so their position among the
            // known ones is not kept.
            _unknownFields.WriteTo(output);
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public int CalculateSize() {
        // This must count exactly the bytes WriteTo produces. The count becomes the length prefix
        // when this Sample is written as a child inside another Sample.
        int size = 0;
        size += samples_.CalculateSize(_repeated_samples_codec);
        size += identifiers_.CalculateSize(_repeated_identifiers_codec);
        size += paths_.CalculateSize(_repeated_paths_codec);
        size += averages_.CalculateSize(_repeated_averages_codec);
        size += variables_.CalculateSize(_repeated_variables_codec);
        size += descriptors_.CalculateSize(_repeated_descriptors_codec);
        if (Segmentation != 0) {
            // One byte covers the tag, since every tag in this message is below 128. For example,
            // Segmentation = 300 needs two 7-bit varint bytes, so the field takes 1 + 2 = 3 bytes.
            size += 1 + CodedOutputStream.ComputeInt32Size(Segmentation);
        }
        if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void MergeFrom(Sample other) {
        // Merging null is a no-op rather than an error.
        if (other == null) {
            return;
        }
        // Repeated fields are appended after the existing entries and never replaced. For example,
        // merging a sample with 3 children into one with 2 leaves 5 children.
        samples_.Add(other.samples_);
        identifiers_.Add(other.identifiers_);
        paths_.Add(other.paths_);
        averages_.Add(other.averages_);
        variables_.Add(other.variables_);
        descriptors_.Add(other.descriptors_);
        // Only a nonzero Segmentation overwrites. Merging can therefore never reset a value back
        // to 0.
        if (other.Segmentation != 0) {
            Segmentation = other.Segmentation;
        }
        // Unknown fields of both messages are combined, so fields unknown to this class survive a
        // merge too.
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void MergeFrom(CodedInputStream input) {
        uint tag;
        // ReadTag returns 0 at the end of the input, or at the current length limit when this
        // Sample is read as a nested message. That ends the loop, and any further bytes belong to
        // the enclosing message.
        while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
            default:
                // A tag not listed below has its whole field skipped into the unknown set. The
                // fields after it still parse.
                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                break;
            case 10: {
                // Each occurrence of tag 10 holds one child. AddEntriesFrom parses it with
                // Sample.Parser and appends it, so children keep the order of the input.
                samples_.AddEntriesFrom(input, _repeated_samples_codec);
                break;
            }
            case 18: {
                identifiers_.AddEntriesFrom(input, _repeated_identifiers_codec);
                break;
            }
            case 26: {
                paths_.AddEntriesFrom(input, _repeated_paths_codec);
                break;
            }
            // Tag 37 is field 4 with wire type 5 (4 << 3 | 5), a single fixed32 float. Accepting
            // it as well as the packed tag 34 lets averages be read whether or not the writer
            // packed them. AddEntriesFrom picks the form from the tag.
            case 34:
            case 37: {
                averages_.AddEntriesFrom(input, _repeated_averages_codec);
                break;
            }
            case 42: {
                variables_.AddEntriesFrom(input, _repeated_variables_codec);
                break;
            }
            case 50: {
                descriptors_.AddEntriesFrom(input, _repeated_descriptors_codec);
                break;
            }
            case 56: {
                // When tag 56 appears more than once, each read overwrites the last, so the final
                // value in the input wins.
                Segmentation = input.ReadInt32();
                break;
            }
        }
        }
    }

    #region Nested types
    /// <summary>Container for nested types declared in the Sample message type.</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    public static partial class Types {
        /// <summary>
        /// An outline of the sample as a list of points.
        /// </summary>
        public sealed class Path : IMessage<Path>, IEquatable<Path>
        {
            /// <summary>
            /// The parser for Path messages. The paths codec of Sample reads every outline path
            /// with it.
            /// </summary>
            private static readonly MessageParser<Path> _parser = new MessageParser<Path>(() => new Path());
            private UnknownFieldSet _unknownFields;

            [global::System.Diagnostics.DebuggerNonUserCode]
            public static MessageParser<Path> Parser { get { return _parser; } }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public static MessageDescriptor Descriptor {
                // Path must be the first nested type of Sample in the descriptor for index 0 to
                // name it.
                get { return global::Jallavia.Breeze.Api.Settings.Sample.Descriptor.NestedTypes[0]; }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            MessageDescriptor IMessage.Descriptor {
                get { return Descriptor; }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public Path() {
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public Path(Path other) : this() {
                // Points get a new list. Type is an enum value, so assignment copies it.
                points_ = other.points_.Clone();
                type_ = other.type_;
                _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public Path Clone() {
                return new Path(this);
            }

            /// <summary>Field number for the "points" field.</summary>
            public const int PointsFieldNumber = 1;
            /// <summary>
            /// Tag 10 is field 1 with wire type 2: each point is one nested Point message, in
            /// order.
            /// </summary>
            private static readonly FieldCodec<global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Point> _repeated_points_codec
                = FieldCodec.ForMessage(10, global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Point.Parser);
            private readonly RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Point> points_ = new RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Point>();
            [global::System.Diagnostics.DebuggerNonUserCode]
            public RepeatedField<global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Point> Points {
                get { return points_; }
            }

            /// <summary>Field number for the "type" field.</summary>
            public const int TypeFieldNumber = 2;
            /// <summary>
            /// The enum declares only None (0). The field holds None unless a cast or a parsed
            /// number puts another value here.
            /// </summary>
            private global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Type type_ = global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Type.None;
            [global::System.Diagnostics.DebuggerNonUserCode]
            public global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Type Type {
                get { return type_; }
                set {
                    // The setter does no range check. Any int cast to the enum is stored as it is.
                    type_ = value;
                }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public override bool Equals(object other) {
                return Equals(other as Path);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public bool Equals(Path other) {
                if (ReferenceEquals(other, null)) {
                    return false;
                }
                if (ReferenceEquals(other, this)) {
                    return true;
                }
                if(!points_.Equals(other.points_)) return false;
                // Enum values are compared by their numbers, so two paths that differ only in an
                // undeclared type number are not equal.
                if (Type != other.Type) return false;
                return Equals(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public override int GetHashCode() {
                int hash = 1;
                hash ^= points_.GetHashCode();
                // Type joins the hash only when it is not None, matching WriteTo, which writes it
                // only then.
                if (Type != global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Type.None) hash ^= Type.GetHashCode();
                if (_unknownFields != null) {
                    hash ^= _unknownFields.GetHashCode();
                }
                return hash;
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public override string ToString() {
                return JsonFormatter.ToDiagnosticString(this);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public void WriteTo(CodedOutputStream output) {
                points_.WriteTo(output, _repeated_points_codec);
                // None is the default and is never written. A path of that type serializes to its
                // points alone.
                if (Type != global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Type.None) {
                    // Tag 16 is field 2 with wire type 0 (2 << 3 | 0): the enum number follows as
                    // a varint.
                    output.WriteRawTag(16);
                    // WriteEnum writes the enum's underlying int, so numbers the enum does not
                    // declare are written as they are.
                    output.WriteEnum((int) Type);
                }
                if (_unknownFields != null) {
                    _unknownFields.WriteTo(output);
                }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public int CalculateSize() {
                int size = 0;
                size += points_.CalculateSize(_repeated_points_codec);
                if (Type != global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Type.None) {
                    // One tag byte plus the varint length of the enum number, e.g. 1 + 1 = 2 bytes
                    // for any type number from 1 to 127.
                    size += 1 + CodedOutputStream.ComputeEnumSize((int) Type);
                }
                if (_unknownFields != null) {
                    size += _unknownFields.CalculateSize();
                }
                return size;
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public void MergeFrom(Path other) {
                if (other == null) {
                    return;
                }
                // Points of other are appended after this path's points, not merged one by one.
                points_.Add(other.points_);
                // Only a type other than None overwrites, so merging never resets the type to
                // None.
                if (other.Type != global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Type.None) {
                    Type = other.Type;
                }
                _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public void MergeFrom(CodedInputStream input) {
                uint tag;
                while ((tag = input.ReadTag()) != 0) {
                switch(tag) {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10: {
                        points_.AddEntriesFrom(input, _repeated_points_codec);
                        break;
                    }
                    case 16: {
                        // ReadEnum yields the raw int, and the cast keeps numbers the enum does
                        // not declare. A nonzero one is written back unchanged by WriteTo.
                        type_ = (global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Type) input.ReadEnum();
                        break;
                    }
                }
                }
            }

            #region Nested types
            /// <summary>Container for nested types declared in the Path message type.</summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            public static partial class Types {
                /// <summary>
                /// Kind of a path; only the outline kind is written.
                /// </summary>
                public enum Type {
                    [pbr::OriginalName("NONE")] None = 0,
                }

                /// <summary>
                /// A pixel position of a path.
                /// </summary>
                public sealed class Point : IMessage<Point>, IEquatable<Point>
                {
                    /// <summary>
                    /// The parser for Point messages, used by the points codec of Path.
                    /// </summary>
                    private static readonly MessageParser<Point> _parser = new MessageParser<Point>(() => new Point());
                    private UnknownFieldSet _unknownFields;

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public static MessageParser<Point> Parser { get { return _parser; } }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public static MessageDescriptor Descriptor {
                        // Point must be the first nested type of Path in the descriptor for index
                        // 0 to name it.
                        get { return global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Descriptor.NestedTypes[0]; }
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    MessageDescriptor IMessage.Descriptor {
                        get { return Descriptor; }
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public Point() {
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public Point(Point other) : this() {
                        // Both coordinates are plain ints and are copied by value.
                        x_ = other.x_;
                        y_ = other.y_;
                        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public Point Clone() {
                        return new Point(this);
                    }

                    /// <summary>Field number for the "x" field.</summary>
                    public const int XFieldNumber = 1;
                    /// <summary>
                    /// X defaults to 0, and 0 is not written. A reader that finds no X leaves it at
                    /// 0.
                    /// </summary>
                    private int x_;
                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public int X {
                        get { return x_; }
                        set {
                            x_ = value;
                        }
                    }

                    /// <summary>Field number for the "y" field.</summary>
                    public const int YFieldNumber = 2;
                    private int y_;
                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public int Y {
                        get { return y_; }
                        set {
                            y_ = value;
                        }
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public override bool Equals(object other) {
                        return Equals(other as Point);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public bool Equals(Point other) {
                        if (ReferenceEquals(other, null)) {
                            return false;
                        }
                        if (ReferenceEquals(other, this)) {
                            return true;
                        }
                        // Coordinates are compared exactly, X first, then Y.
                        if (X != other.X) return false;
                        if (Y != other.Y) return false;
                        return Equals(_unknownFields, other._unknownFields);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public override int GetHashCode() {
                        int hash = 1;
                        // Zero coordinates are left out of the hash. For a point with X = Y = 5,
                        // the two XORs cancel and the hash is 1, the same as for (0,0). Equals
                        // still tells such points apart.
                        if (X != 0) hash ^= X.GetHashCode();
                        if (Y != 0) hash ^= Y.GetHashCode();
                        if (_unknownFields != null) {
                            hash ^= _unknownFields.GetHashCode();
                        }
                        return hash;
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public override string ToString() {
                        return JsonFormatter.ToDiagnosticString(this);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public void WriteTo(CodedOutputStream output) {
                        // A point at (0,0) writes no bytes for X or Y, so it serializes as empty
                        // and reads back as (0,0).
                        if (X != 0) {
                            // Tag 8 is field 1 with wire type 0 (1 << 3 | 0): X follows as a
                            // varint.
                            output.WriteRawTag(8);
                            output.WriteInt32(X);
                        }
                        if (Y != 0) {
                            // Tag 16 is field 2 with wire type 0: Y follows as a varint.
                            output.WriteRawTag(16);
                            output.WriteInt32(Y);
                        }
                        if (_unknownFields != null) {
                            _unknownFields.WriteTo(output);
                        }
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public int CalculateSize() {
                        int size = 0;
                        if (X != 0) {
                            // For example, X = 5 takes 1 + 1 = 2 bytes, while X = -1 takes 1 + 10
                            // = 11 bytes, since negative int32 values are sign-extended to 10
                            // varint bytes.
                            size += 1 + CodedOutputStream.ComputeInt32Size(X);
                        }
                        if (Y != 0) {
                            size += 1 + CodedOutputStream.ComputeInt32Size(Y);
                        }
                        if (_unknownFields != null) {
                            size += _unknownFields.CalculateSize();
                        }
                        return size;
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public void MergeFrom(Point other) {
                        if (other == null) {
                            return;
                        }
                        // Zero coordinates in other do not overwrite. Merging (0, 7) into (3, 4)
                        // gives (3, 7).
                        if (other.X != 0) {
                            X = other.X;
                        }
                        if (other.Y != 0) {
                            Y = other.Y;
                        }
                        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public void MergeFrom(CodedInputStream input) {
                        uint tag;
                        while ((tag = input.ReadTag()) != 0) {
                        switch(tag) {
                            default:
                                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                                break;
                            case 8: {
                                // Each tag 8 overwrites X, so the last X in the input wins. Y
                                // below works the same way.
                                X = input.ReadInt32();
                                break;
                            }
                            case 16: {
                                Y = input.ReadInt32();
                                break;
                            }
                        }
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// The value of one variable of the sample: a class (qualitative) or a number with unit (quantitative).
        /// </summary>
        public sealed class Variable : IMessage<Variable>, IEquatable<Variable>
        {
            /// <summary>
            /// The parser for Variable messages, used by the variables codec of Sample.
            /// </summary>
            private static readonly MessageParser<Variable> _parser = new MessageParser<Variable>(() => new Variable());
            private UnknownFieldSet _unknownFields;

            [global::System.Diagnostics.DebuggerNonUserCode]
            public static MessageParser<Variable> Parser { get { return _parser; } }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public static MessageDescriptor Descriptor {
                // Variable must be the second nested type of Sample in the descriptor for index 1
                // to name it.
                get { return global::Jallavia.Breeze.Api.Settings.Sample.Descriptor.NestedTypes[1]; }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            MessageDescriptor IMessage.Descriptor {
                get { return Descriptor; }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public Variable() {
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public Variable(Variable other) : this() {
                name_ = other.name_;
                id_ = other.id_;
                // Each sub-message present in other is cloned, and an absent one stays null. The
                // copy never shares a Qualitative or Quantitative object with other.
                qualitative_ = other.qualitative_ != null ? other.qualitative_.Clone() : null;
                quantitative_ = other.quantitative_ != null ? other.quantitative_.Clone() : null;
                _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public Variable Clone() {
                return new Variable(this);
            }

            /// <summary>Field number for the "name" field.</summary>
            public const int NameFieldNumber = 1;
            /// <summary>
            /// The name starts as an empty string and never becomes null, because the setter
            /// rejects null. GetHashCode, WriteTo and MergeFrom read Name.Length without a null
            /// check because of this.
            /// </summary>
            private string name_ = "";
            [global::System.Diagnostics.DebuggerNonUserCode]
            public string Name {
                get { return name_; }
                set {
                    // ProtoPreconditions.CheckNotNull throws ArgumentNullException for null and
                    // otherwise returns the value as it is. Use an empty string to clear the name.
                    name_ = ProtoPreconditions.CheckNotNull(value, "value");
                }
            }

            /// <summary>Field number for the "id" field.</summary>
            public const int IdFieldNumber = 2;
            private int id_;
            [global::System.Diagnostics.DebuggerNonUserCode]
            public int Id {
                get { return id_; }
                set {
                    id_ = value;
                }
            }

            /// <summary>Field number for the "qualitative" field.</summary>
            public const int QualitativeFieldNumber = 3;
            /// <summary>
            /// Qualitative and Quantitative are two separate fields, so both, one or neither may be
            /// set on one variable. Null means absent.
            /// </summary>
            private global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Types.Qualitative qualitative_;
            [global::System.Diagnostics.DebuggerNonUserCode]
            public global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Types.Qualitative Qualitative {
                get { return qualitative_; }
                set {
                    // Setting null clears the sub-message. It is then not written, not hashed and
                    // not merged.
                    qualitative_ = value;
                }
            }

            /// <summary>Field number for the "quantitative" field.</summary>
            public const int QuantitativeFieldNumber = 4;
            private global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Types.Quantitative quantitative_;
            [global::System.Diagnostics.DebuggerNonUserCode]
            public global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Types.Quantitative Quantitative {
                get { return quantitative_; }
                set {
                    quantitative_ = value;
                }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public override bool Equals(object other) {
                return Equals(other as Variable);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public bool Equals(Variable other) {
                if (ReferenceEquals(other, null)) {
                    return false;
                }
                if (ReferenceEquals(other, this)) {
                    return true;
                }
                if (Name != other.Name) return false;
                if (Id != other.Id) return false;
                // object.Equals handles absence. Two null sub-messages are equal, and null against
                // a present one is not, even when the present one is empty.
                if (!object.Equals(Qualitative, other.Qualitative)) return false;
                if (!object.Equals(Quantitative, other.Quantitative)) return false;
                return Equals(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public override int GetHashCode() {
                int hash = 1;
                if (Name.Length != 0) hash ^= Name.GetHashCode();
                if (Id != 0) hash ^= Id.GetHashCode();
                // The null test reads the backing field, so an absent sub-message adds nothing to
                // the hash.
                if (qualitative_ != null) hash ^= Qualitative.GetHashCode();
                if (quantitative_ != null) hash ^= Quantitative.GetHashCode();
                if (_unknownFields != null) {
                    hash ^= _unknownFields.GetHashCode();
                }
                return hash;
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public override string ToString() {
                return JsonFormatter.ToDiagnosticString(this);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public void WriteTo(CodedOutputStream output) {
                // An empty name is not written, matching the empty default a reader starts from.
                if (Name.Length != 0) {
                    output.WriteRawTag(10);
                    output.WriteString(Name);
                }
                if (Id != 0) {
                    output.WriteRawTag(16);
                    output.WriteInt32(Id);
                }
                // A present sub-message is written even when all its fields are at their defaults.
                // The tag and a zero length go out, so the sub-message is still present after a
                // round trip.
                if (qualitative_ != null) {
                    // Tag 26 is field 3 with wire type 2 (3 << 3 | 2).
                    output.WriteRawTag(26);
                    // WriteMessage writes the sub-message's CalculateSize as a length prefix and
                    // then its body.
                    output.WriteMessage(Qualitative);
                }
                if (quantitative_ != null) {
                    // Tag 34 is field 4 with wire type 2 (4 << 3 | 2).
                    output.WriteRawTag(34);
                    output.WriteMessage(Quantitative);
                }
                if (_unknownFields != null) {
                    _unknownFields.WriteTo(output);
                }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public int CalculateSize() {
                int size = 0;
                if (Name.Length != 0) {
                    size += 1 + CodedOutputStream.ComputeStringSize(Name);
                }
                if (Id != 0) {
                    size += 1 + CodedOutputStream.ComputeInt32Size(Id);
                }
                if (qualitative_ != null) {
                    // ComputeMessageSize covers the length prefix and the body, and the 1 covers
                    // the tag. For example, an empty Qualitative takes 1 + 1 = 2 bytes.
                    size += 1 + CodedOutputStream.ComputeMessageSize(Qualitative);
                }
                if (quantitative_ != null) {
                    size += 1 + CodedOutputStream.ComputeMessageSize(Quantitative);
                }
                if (_unknownFields != null) {
                    size += _unknownFields.CalculateSize();
                }
                return size;
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public void MergeFrom(Variable other) {
                if (other == null) {
                    return;
                }
                // A non-empty name in other replaces this name. An empty one leaves it unchanged.
                if (other.Name.Length != 0) {
                    Name = other.Name;
                }
                if (other.Id != 0) {
                    Id = other.Id;
                }
                // Sub-messages are merged field by field, not replaced. An empty one is created
                // first when this variable has none. For example, {Unit "mm", Value 0} merged with
                // {Unit "", Value 2.5} gives {Unit "mm", Value 2.5}.
                if (other.qualitative_ != null) {
                    if (qualitative_ == null) {
                        Qualitative = new global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Types.Qualitative();
                    }
                    // The property is read here because the line above may just have assigned the
                    // field a new object.
                    Qualitative.MergeFrom(other.Qualitative);
                }
                if (other.quantitative_ != null) {
                    if (quantitative_ == null) {
                        Quantitative = new global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Types.Quantitative();
                    }
                    Quantitative.MergeFrom(other.Quantitative);
                }
                _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public void MergeFrom(CodedInputStream input) {
                uint tag;
                while ((tag = input.ReadTag()) != 0) {
                switch(tag) {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10: {
                        Name = input.ReadString();
                        break;
                    }
                    case 16: {
                        Id = input.ReadInt32();
                        break;
                    }
                    // If tag 26 appears more than once, later occurrences merge into the
                    // Qualitative read first instead of replacing it.
                    case 26: {
                        if (qualitative_ == null) {
                            Qualitative = new global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Types.Qualitative();
                        }
                        // ReadMessage reads the length prefix and limits the input to it. The
                        // inner MergeFrom then sees ReadTag return 0 at the end of the
                        // sub-message, and reading goes on with this Variable's next tag.
                        input.ReadMessage(Qualitative);
                        break;
                    }
                    case 34: {
                        if (quantitative_ == null) {
                            Quantitative = new global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Types.Quantitative();
                        }
                        // The same merge-into-existing rule holds for repeated Quantitative
                        // occurrences.
                        input.ReadMessage(Quantitative);
                        break;
                    }
                }
                }
            }

            #region Nested types
            /// <summary>Container for nested types declared in the Variable message type.</summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            public static partial class Types {
                /// <summary>
                /// The class of a category variable.
                /// </summary>
                public sealed class Qualitative : IMessage<Qualitative>, IEquatable<Qualitative>
                {
                    /// <summary>
                    /// The parser for Qualitative messages. It is only reached through Variable,
                    /// which reads them with ReadMessage.
                    /// </summary>
                    private static readonly MessageParser<Qualitative> _parser = new MessageParser<Qualitative>(() => new Qualitative());
                    private UnknownFieldSet _unknownFields;

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public static MessageParser<Qualitative> Parser { get { return _parser; } }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public static MessageDescriptor Descriptor {
                        // Qualitative must be the first nested type of Variable in the descriptor
                        // for index 0 to name it.
                        get { return global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Descriptor.NestedTypes[0]; }
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    MessageDescriptor IMessage.Descriptor {
                        get { return Descriptor; }
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public Qualitative() {
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public Qualitative(Qualitative other) : this() {
                        className_ = other.className_;
                        id_ = other.id_;
                        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public Qualitative Clone() {
                        return new Qualitative(this);
                    }

                    /// <summary>Field number for the "className" field.</summary>
                    public const int ClassNameFieldNumber = 1;
                    /// <summary>
                    /// The class name starts empty and cannot become null, because the setter
                    /// rejects null.
                    /// </summary>
                    private string className_ = "";
                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public string ClassName {
                        get { return className_; }
                        set {
                            className_ = ProtoPreconditions.CheckNotNull(value, "value");
                        }
                    }

                    /// <summary>Field number for the "id" field.</summary>
                    public const int IdFieldNumber = 2;
                    private int id_;
                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public int Id {
                        get { return id_; }
                        set {
                            id_ = value;
                        }
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public override bool Equals(object other) {
                        return Equals(other as Qualitative);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public bool Equals(Qualitative other) {
                        if (ReferenceEquals(other, null)) {
                            return false;
                        }
                        if (ReferenceEquals(other, this)) {
                            return true;
                        }
                        // The string != operator compares ordinally, so names differing only in
                        // case are not equal.
                        if (ClassName != other.ClassName) return false;
                        if (Id != other.Id) return false;
                        return Equals(_unknownFields, other._unknownFields);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public override int GetHashCode() {
                        int hash = 1;
                        // An empty class name and a zero Id are left out of the hash, as they are
                        // left out of the output.
                        if (ClassName.Length != 0) hash ^= ClassName.GetHashCode();
                        if (Id != 0) hash ^= Id.GetHashCode();
                        if (_unknownFields != null) {
                            hash ^= _unknownFields.GetHashCode();
                        }
                        return hash;
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public override string ToString() {
                        return JsonFormatter.ToDiagnosticString(this);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public void WriteTo(CodedOutputStream output) {
                        // Tag 10 is field 1 with wire type 2: the class name is written as a
                        // length-prefixed UTF-8 string.
                        if (ClassName.Length != 0) {
                            output.WriteRawTag(10);
                            output.WriteString(ClassName);
                        }
                        if (Id != 0) {
                            // Tag 16 is field 2 with wire type 0: Id follows as a varint.
                            output.WriteRawTag(16);
                            output.WriteInt32(Id);
                        }
                        if (_unknownFields != null) {
                            _unknownFields.WriteTo(output);
                        }
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public int CalculateSize() {
                        int size = 0;
                        if (ClassName.Length != 0) {
                            // ComputeStringSize counts the UTF-8 bytes plus their length prefix.
                            // For example, "red" gives 1 + 3 = 4, and with the tag byte the field
                            // takes 5 bytes.
                            size += 1 + CodedOutputStream.ComputeStringSize(ClassName);
                        }
                        if (Id != 0) {
                            size += 1 + CodedOutputStream.ComputeInt32Size(Id);
                        }
                        if (_unknownFields != null) {
                            size += _unknownFields.CalculateSize();
                        }
                        return size;
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public void MergeFrom(Qualitative other) {
                        if (other == null) {
                            return;
                        }
                        // Only a non-empty class name and a nonzero Id overwrite, so a merge
                        // cannot clear either field.
                        if (other.ClassName.Length != 0) {
                            ClassName = other.ClassName;
                        }
                        if (other.Id != 0) {
                            Id = other.Id;
                        }
                        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public void MergeFrom(CodedInputStream input) {
                        uint tag;
                        while ((tag = input.ReadTag()) != 0) {
                        switch(tag) {
                            default:
                                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                                break;
                            case 10: {
                                // Reading goes through the property, so a null string from the
                                // stream would be rejected by CheckNotNull rather than stored.
                                ClassName = input.ReadString();
                                break;
                            }
                            case 16: {
                                Id = input.ReadInt32();
                                break;
                            }
                        }
                        }
                    }
                }

                /// <summary>
                /// The number of a property variable.
                /// </summary>
                public sealed class Quantitative : IMessage<Quantitative>, IEquatable<Quantitative>
                {
                    /// <summary>
                    /// The parser for Quantitative messages, reached only through Variable.
                    /// </summary>
                    private static readonly MessageParser<Quantitative> _parser = new MessageParser<Quantitative>(() => new Quantitative());
                    private UnknownFieldSet _unknownFields;

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public static MessageParser<Quantitative> Parser { get { return _parser; } }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public static MessageDescriptor Descriptor {
                        // Quantitative must be the second nested type of Variable in the
                        // descriptor for index 1 to name it.
                        get { return global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Descriptor.NestedTypes[1]; }
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    MessageDescriptor IMessage.Descriptor {
                        get { return Descriptor; }
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public Quantitative() {
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public Quantitative(Quantitative other) : this() {
                        unit_ = other.unit_;
                        value_ = other.value_;
                        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public Quantitative Clone() {
                        return new Quantitative(this);
                    }

                    /// <summary>Field number for the "unit" field.</summary>
                    public const int UnitFieldNumber = 1;
                    /// <summary>
                    /// The unit starts as an empty string and cannot become null, because the
                    /// setter rejects null.
                    /// </summary>
                    private string unit_ = "";
                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public string Unit {
                        get { return unit_; }
                        set {
                            unit_ = ProtoPreconditions.CheckNotNull(value, "value");
                        }
                    }

                    /// <summary>Field number for the "value" field.</summary>
                    public const int ValueFieldNumber = 2;
                    /// <summary>
                    /// The value defaults to 0, which is not written, so a reader cannot tell a
                    /// stored 0 from an absent value.
                    /// </summary>
                    private float value_;
                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public float Value {
                        get { return value_; }
                        set {
                            value_ = value;
                        }
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public override bool Equals(object other) {
                        return Equals(other as Quantitative);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public bool Equals(Quantitative other) {
                        if (ReferenceEquals(other, null)) {
                            return false;
                        }
                        if (ReferenceEquals(other, this)) {
                            return true;
                        }
                        if (Unit != other.Unit) return false;
                        // The bitwise comparer compares the float's bit pattern. NaN with the same
                        // bits counts as equal to itself, and 0 and -0 count as different.
                        if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(Value, other.Value)) return false;
                        return Equals(_unknownFields, other._unknownFields);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public override int GetHashCode() {
                        int hash = 1;
                        if (Unit.Length != 0) hash ^= Unit.GetHashCode();
                        // -0 compares equal to 0F, so -0 is left out of the hash like 0. Since
                        // Equals tells them apart, this only gives such values a shared hash.
                        if (Value != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(Value);
                        if (_unknownFields != null) {
                            hash ^= _unknownFields.GetHashCode();
                        }
                        return hash;
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public override string ToString() {
                        return JsonFormatter.ToDiagnosticString(this);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public void WriteTo(CodedOutputStream output) {
                        if (Unit.Length != 0) {
                            output.WriteRawTag(10);
                            output.WriteString(Unit);
                        }
                        // -0 also passes this test as zero and is not written, so it reads back as
                        // +0. Tag 21 is field 2 with wire type 5 (2 << 3 | 5), a fixed 32-bit
                        // value.
                        if (Value != 0F) {
                            output.WriteRawTag(21);
                            // WriteFloat writes the 4 bytes of the IEEE single value, whatever the
                            // number.
                            output.WriteFloat(Value);
                        }
                        if (_unknownFields != null) {
                            _unknownFields.WriteTo(output);
                        }
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public int CalculateSize() {
                        int size = 0;
                        if (Unit.Length != 0) {
                            size += 1 + CodedOutputStream.ComputeStringSize(Unit);
                        }
                        if (Value != 0F) {
                            // One tag byte plus a float that always takes 4 bytes, since wire type
                            // 5 has a fixed width.
                            size += 1 + 4;
                        }
                        if (_unknownFields != null) {
                            size += _unknownFields.CalculateSize();
                        }
                        return size;
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public void MergeFrom(Quantitative other) {
                        if (other == null) {
                            return;
                        }
                        if (other.Unit.Length != 0) {
                            Unit = other.Unit;
                        }
                        // NaN is not equal to 0F, so a NaN in other overwrites this value on
                        // merge.
                        if (other.Value != 0F) {
                            Value = other.Value;
                        }
                        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCode]
                    public void MergeFrom(CodedInputStream input) {
                        uint tag;
                        while ((tag = input.ReadTag()) != 0) {
                        switch(tag) {
                            default:
                                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                                break;
                            case 10: {
                                Unit = input.ReadString();
                                break;
                            }
                            // Only the fixed32 form under tag 21 is read as the value. The same
                            // field number with another wire type ends up in the unknown fields.
                            case 21: {
                                Value = input.ReadFloat();
                                break;
                            }
                        }
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// One descriptor result of the sample.
        /// </summary>
        public sealed class DescriptorData : IMessage<DescriptorData>, IEquatable<DescriptorData>
        {
            /// <summary>
            /// The parser for DescriptorData messages, used by the descriptors codec of Sample.
            /// </summary>
            private static readonly MessageParser<DescriptorData> _parser = new MessageParser<DescriptorData>(() => new DescriptorData());
            private UnknownFieldSet _unknownFields;

            [global::System.Diagnostics.DebuggerNonUserCode]
            public static MessageParser<DescriptorData> Parser { get { return _parser; } }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public static MessageDescriptor Descriptor {
                // DescriptorData must be the third nested type of Sample in the descriptor for
                // index 2 to name it.
                get { return global::Jallavia.Breeze.Api.Settings.Sample.Descriptor.NestedTypes[2]; }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            MessageDescriptor IMessage.Descriptor {
                get { return Descriptor; }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public DescriptorData() {
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public DescriptorData(DescriptorData other) : this() {
                // Both fields are value types and are copied by value.
                id_ = other.id_;
                value_ = other.value_;
                _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public DescriptorData Clone() {
                return new DescriptorData(this);
            }

            /// <summary>Field number for the "id" field.</summary>
            public const int IdFieldNumber = 1;
            /// <summary>
            /// Id defaults to 0 and is not written while 0.
            /// </summary>
            private int id_;
            [global::System.Diagnostics.DebuggerNonUserCode]
            public int Id {
                get { return id_; }
                set {
                    id_ = value;
                }
            }

            /// <summary>Field number for the "value" field.</summary>
            public const int ValueFieldNumber = 2;
            private float value_;
            [global::System.Diagnostics.DebuggerNonUserCode]
            public float Value {
                get { return value_; }
                set {
                    value_ = value;
                }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public override bool Equals(object other) {
                return Equals(other as DescriptorData);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public bool Equals(DescriptorData other) {
                if (ReferenceEquals(other, null)) {
                    return false;
                }
                if (ReferenceEquals(other, this)) {
                    return true;
                }
                if (Id != other.Id) return false;
                // Value uses the same bitwise float comparison as Quantitative, so NaN matches
                // itself and -0 differs from 0.
                if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(Value, other.Value)) return false;
                return Equals(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public override int GetHashCode() {
                int hash = 1;
                if (Id != 0) hash ^= Id.GetHashCode();
                // Zero Id and zero Value are left out of the hash, matching what WriteTo leaves
                // out.
                if (Value != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(Value);
                if (_unknownFields != null) {
                    hash ^= _unknownFields.GetHashCode();
                }
                return hash;
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public override string ToString() {
                return JsonFormatter.ToDiagnosticString(this);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public void WriteTo(CodedOutputStream output) {
                // Tag 8 is field 1 with wire type 0: Id follows as a varint.
                if (Id != 0) {
                    output.WriteRawTag(8);
                    output.WriteInt32(Id);
                }
                if (Value != 0F) {
                    // Tag 21 is field 2 with wire type 5: the value follows as 4 fixed bytes.
                    output.WriteRawTag(21);
                    output.WriteFloat(Value);
                }
                if (_unknownFields != null) {
                    _unknownFields.WriteTo(output);
                }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public int CalculateSize() {
                int size = 0;
                if (Id != 0) {
                    size += 1 + CodedOutputStream.ComputeInt32Size(Id);
                }
                if (Value != 0F) {
                    // For example, Id = 3 with Value = 1.5 takes (1 + 1) + (1 + 4) = 7 bytes.
                    size += 1 + 4;
                }
                if (_unknownFields != null) {
                    size += _unknownFields.CalculateSize();
                }
                return size;
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public void MergeFrom(DescriptorData other) {
                if (other == null) {
                    return;
                }
                // A zero Id or a zero Value in other does not overwrite, so a merge cannot reset
                // either field to 0.
                if (other.Id != 0) {
                    Id = other.Id;
                }
                if (other.Value != 0F) {
                    Value = other.Value;
                }
                _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public void MergeFrom(CodedInputStream input) {
                uint tag;
                while ((tag = input.ReadTag()) != 0) {
                switch(tag) {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    // When a tag repeats, the last occurrence in the input wins, for Id and for
                    // Value alike.
                    case 8: {
                        Id = input.ReadInt32();
                        break;
                    }
                    case 21: {
                        Value = input.ReadFloat();
                        break;
                    }
                }
                }
            }
        }

        /// <summary>
        /// One identifier (name and value) of the sample.
        /// </summary>
        public sealed class Identifier : IMessage<Identifier>, IEquatable<Identifier>
        {
            /// <summary>
            /// The parser for Identifier messages, used by the identifiers codec of Sample.
            /// </summary>
            private static readonly MessageParser<Identifier> _parser = new MessageParser<Identifier>(() => new Identifier());
            private UnknownFieldSet _unknownFields;

            [global::System.Diagnostics.DebuggerNonUserCode]
            public static MessageParser<Identifier> Parser { get { return _parser; } }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public static MessageDescriptor Descriptor {
                // The index follows the order of nested types in the descriptor, not field
                // numbers. Identifier is field 2 of Sample but nested type 3.
                get { return global::Jallavia.Breeze.Api.Settings.Sample.Descriptor.NestedTypes[3]; }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            MessageDescriptor IMessage.Descriptor {
                get { return Descriptor; }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public Identifier() {
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public Identifier(Identifier other) : this() {
                name_ = other.name_;
                value_ = other.value_;
                _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public Identifier Clone() {
                return new Identifier(this);
            }

            /// <summary>Field number for the "name" field.</summary>
            public const int NameFieldNumber = 1;
            /// <summary>
            /// The name starts empty and cannot become null, because the setter rejects null.
            /// </summary>
            private string name_ = "";
            [global::System.Diagnostics.DebuggerNonUserCode]
            public string Name {
                get { return name_; }
                set {
                    name_ = ProtoPreconditions.CheckNotNull(value, "value");
                }
            }

            /// <summary>Field number for the "value" field.</summary>
            public const int ValueFieldNumber = 2;
            /// <summary>
            /// The value is text, not a number. Like the name, it starts empty and rejects null.
            /// </summary>
            private string value_ = "";
            [global::System.Diagnostics.DebuggerNonUserCode]
            public string Value {
                get { return value_; }
                set {
                    value_ = ProtoPreconditions.CheckNotNull(value, "value");
                }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public override bool Equals(object other) {
                return Equals(other as Identifier);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public bool Equals(Identifier other) {
                if (ReferenceEquals(other, null)) {
                    return false;
                }
                if (ReferenceEquals(other, this)) {
                    return true;
                }
                // Both strings are compared ordinally. Identifiers differing only in case are not
                // equal.
                if (Name != other.Name) return false;
                if (Value != other.Value) return false;
                return Equals(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public override int GetHashCode() {
                int hash = 1;
                // Empty strings are left out of the hash, in line with WriteTo.
                if (Name.Length != 0) hash ^= Name.GetHashCode();
                if (Value.Length != 0) hash ^= Value.GetHashCode();
                if (_unknownFields != null) {
                    hash ^= _unknownFields.GetHashCode();
                }
                return hash;
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public override string ToString() {
                return JsonFormatter.ToDiagnosticString(this);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public void WriteTo(CodedOutputStream output) {
                // Empty strings are not written, so an identifier with an empty name and value
                // serializes to zero bytes.
                if (Name.Length != 0) {
                    output.WriteRawTag(10);
                    output.WriteString(Name);
                }
                if (Value.Length != 0) {
                    // Tag 18 is field 2 with wire type 2 (2 << 3 | 2): the value is a
                    // length-prefixed UTF-8 string.
                    output.WriteRawTag(18);
                    output.WriteString(Value);
                }
                if (_unknownFields != null) {
                    _unknownFields.WriteTo(output);
                }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public int CalculateSize() {
                int size = 0;
                if (Name.Length != 0) {
                    // For example, Name = "lot" takes 1 tag byte + 1 length byte + 3 text bytes =
                    // 5 bytes.
                    size += 1 + CodedOutputStream.ComputeStringSize(Name);
                }
                if (Value.Length != 0) {
                    size += 1 + CodedOutputStream.ComputeStringSize(Value);
                }
                if (_unknownFields != null) {
                    size += _unknownFields.CalculateSize();
                }
                return size;
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public void MergeFrom(Identifier other) {
                if (other == null) {
                    return;
                }
                // Only non-empty strings in other overwrite, so a merge cannot clear the name or
                // value.
                if (other.Name.Length != 0) {
                    Name = other.Name;
                }
                if (other.Value.Length != 0) {
                    Value = other.Value;
                }
                _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            public void MergeFrom(CodedInputStream input) {
                uint tag;
                while ((tag = input.ReadTag()) != 0) {
                switch(tag) {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                        break;
                    case 10: {
                        Name = input.ReadString();
                        break;
                    }
                    // Each tag 18 overwrites the value, so the last one in the input wins.
                    case 18: {
                        Value = input.ReadString();
                        break;
                    }
                }
                }
            }
        }
    }
    #endregion
}
#endregion
} // end namespace Jallavia.Breeze.Api.Settings
