/*
 * Defines two protobuf messages, DarkReference and WhiteReference, that hold the same data: one
 * repeated float field (field number 1) of averages, plus any wire fields they do not recognise.
 * Parser creates an empty instance and fills it through MergeFrom(CodedInputStream), which reads
 * tags until the input ends. WriteTo and CalculateSize walk the same two parts in the same order,
 * averages first and then unknown fields, so the computed size matches the bytes written. The two
 * classes differ only in which entry of MeasurementReflection's message types they report as their
 * Descriptor.
 */
using System;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Jallavia.Breeze.Api.Settings
{
#region Messages
/// <summary>
///  dark reference
/// </summary>
public sealed class DarkReference : IMessage<DarkReference>, IEquatable<DarkReference>
{
    /// <summary>
    /// The factory lambda gives every parse a fresh empty message, which MergeFrom then fills, so
    /// parsed instances never share lists.
    /// </summary>
    private static readonly MessageParser<DarkReference> _parser = new MessageParser<DarkReference>(() => new DarkReference());
    /// <summary>
    /// Holds tags read from the wire that this message does not handle. It stays null until such a
    /// tag is seen, which is why GetHashCode, WriteTo and CalculateSize check it before use.
    /// </summary>
    private UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCode]
    public static MessageParser<DarkReference> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public static MessageDescriptor Descriptor {
    // The schema is looked up by position, so index 1 must keep matching the place of this message
    // in MeasurementReflection's descriptor. Otherwise reflection and JSON output describe the
    // wrong message.
    get { return MeasurementReflection.Descriptor.MessageTypes[1]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    MessageDescriptor IMessage.Descriptor {
    get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public DarkReference() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public DarkReference(DarkReference other) : this() {
        // The RepeatedField is cloned, so the copy gets its own list of averages. Adding to or
        // removing from one instance's Averages leaves the other's list as it was.
        averages_ = other.averages_.Clone();
        // Unknown fields are carried into the copy, so writing the copy out gives back the fields
        // this message did not parse.
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public DarkReference Clone() {
        return new DarkReference(this);
    }

    /// <summary>Field number for the "averages" field.</summary>
    public const int AveragesFieldNumber = 1;
    /// <summary>
    /// The codec tag 10 is field 1 with wire type 2, (1 &lt;&lt; 3) | 2 = 10. WriteTo therefore
    /// emits the averages as a single packed, length-prefixed block of floats.
    /// </summary>
    private static readonly FieldCodec<float> _repeated_averages_codec
        = FieldCodec.ForFloat(10);
    /// <summary>
    /// The field is readonly and Averages has no setter. Callers change the contents through Add or
    /// Clear rather than swapping in a new list.
    /// </summary>
    private readonly RepeatedField<float> averages_ = new RepeatedField<float>();
    /// <summary>
    /// Avergages with length nrTimeAverages * nrSpatialAverages * nrPixels
    /// where each averageing is concatenated and for the last step of averageing, the pixels are averaged.
    /// i.e. nrSpatialAverages = 2, nrTimeAverages = 3.
    /// An unaveraged set (identifier 00 spatial 00 time 00) would just be an array of pixels.
    /// Average 0110 would be:
    /// (((P1+P2)/2 + (P3+P4)/2)/2,
    /// ((P5+P6)/2 + (P7+P8)/2)/2,
    /// ((P9+P10)/2 + (P11+P12)/2)/2).
    /// All of this is stored in a big array and serialized with each time average concatenated.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    public RepeatedField<float> Averages {
        get { return averages_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override bool Equals(object other) {
        // The `as` cast gives null for any object of another type, and the typed overload returns
        // false for null.
        return Equals(other as DarkReference);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public bool Equals(DarkReference other) {
        if (ReferenceEquals(other, null)) {
            return false;
        }
        if (ReferenceEquals(other, this)) {
            return true;
        }
        // Two messages are equal only when their averages match in count, order and value, and
        // their unknown fields also match.
        if(!averages_.Equals(other.averages_)) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override int GetHashCode() {
        // The hash starts at 1 and XORs in the parts that Equals compares. Messages that are equal
        // therefore get the same hash.
        int hash = 1;
        hash ^= averages_.GetHashCode();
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
        averages_.WriteTo(output, _repeated_averages_codec);
        if (_unknownFields != null) {
            _unknownFields.WriteTo(output);
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public int CalculateSize() {
        int size = 0;
        size += averages_.CalculateSize(_repeated_averages_codec);
        if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void MergeFrom(DarkReference other) {
        if (other == null) {
            return;
        }
        // Repeated fields are appended, not replaced: merging [3] into [1, 2] gives [1, 2, 3].
        // Merging the same message twice duplicates its values.
        averages_.Add(other.averages_);
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void MergeFrom(CodedInputStream input) {
        uint tag;
        // ReadTag returns 0 once the input is used up, which ends the loop.
        while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
            default:
                // Any tag not listed below is stored rather than dropped, so WriteTo can emit it
                // again.
                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                break;
            // Both encodings of field 1 are accepted. Tag 10, (1 << 3) | 2, is a packed block of
            // floats; tag 13, (1 << 3) | 5, is a single 32-bit float. Data written either way
            // therefore parses into the same list.
            case 10:
            case 13: {
                averages_.AddEntriesFrom(input, _repeated_averages_codec);
                break;
            }
        }
        }
    }
}

/// <summary>
/// White reference
/// proto for the white reference
/// </summary>
public sealed class WhiteReference : IMessage<WhiteReference>, IEquatable<WhiteReference>
{
    private static readonly MessageParser<WhiteReference> _parser = new MessageParser<WhiteReference>(() => new WhiteReference());
    private UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCode]
    public static MessageParser<WhiteReference> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public static MessageDescriptor Descriptor {
        // Index 2 in MeasurementReflection's message types; this must stay in step with that
        // descriptor's message order, as with DarkReference at index 1.
        get { return MeasurementReflection.Descriptor.MessageTypes[2]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    MessageDescriptor IMessage.Descriptor {
        get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public WhiteReference() {
      
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public WhiteReference(WhiteReference other) : this() {
        // Cloning the list gives the copy its own averages, so edits to one WhiteReference do not
        // show up in the other.
        averages_ = other.averages_.Clone();
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public WhiteReference Clone() {
      return new WhiteReference(this);
    }

    /// <summary>Field number for the "averages" field.</summary>
    public const int AveragesFieldNumber = 1;
    private static readonly FieldCodec<float> _repeated_averages_codec
        = FieldCodec.ForFloat(10);
    /// <summary>
    /// Laid out like DarkReference's averages: one flat float list, written packed under tag 10.
    /// </summary>
    private readonly RepeatedField<float> averages_ = new RepeatedField<float>();
    /// <summary>
    /// Avergages with length nrTimeAverages * nrSpatialAverages * nrPixels
    /// where each averageing is concatenated and for the last step of averageing, the pixels are averaged.
    /// i.e. nrSpatialAverages = 2, nrTimeAverages = 3.
    /// An unaveraged set (identifier 00 spatial 00 time 00) would just be an array of pixels.
    /// Average 0110 would be:
    /// (((P1+P2)/2 + (P3+P4)/2)/2,
    /// ((P5+P6)/2 + (P7+P8)/2)/2,
    /// ((P9+P10)/2 + (P11+P12)/2)/2).
    /// All of this is stored in a big array and serialized with each time average concatenated.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    public RepeatedField<float> Averages {
        get { return averages_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override bool Equals(object other) {
        return Equals(other as WhiteReference);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public bool Equals(WhiteReference other) {
        if (ReferenceEquals(other, null)) {
            return false;
        }
        if (ReferenceEquals(other, this)) {
            return true;
        }
        // Equality compares the averages element by element and in order, then compares the
        // unknown fields.
        if(!averages_.Equals(other.averages_)) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public override int GetHashCode() {
        int hash = 1;
        hash ^= averages_.GetHashCode();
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
        averages_.WriteTo(output, _repeated_averages_codec);
        if (_unknownFields != null) {
            _unknownFields.WriteTo(output);
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public int CalculateSize() {
        int size = 0;
        size += averages_.CalculateSize(_repeated_averages_codec);
        if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    public void MergeFrom(WhiteReference other) {
        if (other == null) {
            return;
        }
        // Appends the other message's averages after this one's, so the result's length is the sum
        // of both lengths.
        averages_.Add(other.averages_);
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
                // As in DarkReference, the packed form (10) and the single-float form (13) of
                // field 1 both feed the same list.
                case 10:
                case 13: {
                    averages_.AddEntriesFrom(input, _repeated_averages_codec);
                    break;
                }
            }
        }
    }
}
#endregion
} // end namespace Jallavia.Breeze.Api.Settings
