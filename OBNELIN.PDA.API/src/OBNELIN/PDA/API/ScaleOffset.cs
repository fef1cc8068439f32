/*
 * Holds a pair of double values, Scale and Offset, as one protobuf message and converts it to and
 * from the binary wire format. The write path and CalculateSize both skip a value equal to 0D, so
 * they must agree on the same rules. The size is used to prefix the message with its length when
 * it is nested in another message. Parsing leaves an absent field at 0D. Tags that are not
 * recognised are kept in _unknownFields and written back after the known fields, so they survive a
 * read-then-write cycle.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OBNELIN.PDA.API {

  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class ScaleOffset : pb::IMessage<ScaleOffset>, global::System.IEquatable<ScaleOffset>, pb::IDeepCloneable<ScaleOffset>, pb::IBufferMessage {
    /// <summary>
    /// The factory gives the library an empty instance, which it then fills through MergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<ScaleOffset> _parser = new pb::MessageParser<ScaleOffset>(() => new ScaleOffset());
    /// <summary>
    /// Stays null until an unrecognised field is parsed or merged in; each method that uses it
    /// checks for null first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ScaleOffset> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks up position 12 in the MessageTypes list of ConfigurationReflection.Descriptor, so
      // this index has to line up with that list.
      get { return global::OBNELIN.PDA.API.ConfigurationReflection.Descriptor.MessageTypes[12]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScaleOffset() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScaleOffset(ScaleOffset other) : this() {
      scale_ = other.scale_;
      offset_ = other.offset_;
      // The doubles are copied by value, and the unknown fields are cloned so that later changes
      // to one instance do not show in the other.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScaleOffset Clone() {
      return new ScaleOffset(this);
    }

    /// <summary>Field number for the "scale" field.</summary>
    public const int ScaleFieldNumber = 1;
    private double scale_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double Scale {
      get { return scale_; }
      set {
        scale_ = value;
      }
    }

    /// <summary>Field number for the "offset" field.</summary>
    public const int OffsetFieldNumber = 2;
    private double offset_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double Offset {
      get { return offset_; }
      set {
        offset_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ScaleOffset);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ScaleOffset other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares raw bit patterns: a NaN equals a NaN with the same bits, while 0.0 and -0.0 count
      // as different.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Scale, other.Scale)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Offset, other.Offset)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // A zero value is left out of the hash, matching the write path. Negative zero is also
      // skipped because it compares equal to 0D. Hashes still agree with Equals, since values that
      // Equals accepts have identical bits.
      if (Scale != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Scale);
      if (Offset != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Offset);
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands this message to the stream, which calls back into InternalWriteTo below through
      // IBufferMessage.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 9 is (1 << 3) | 1, which is field 1 with wire type 1, a fixed 64-bit value. A value
      // equal to 0D, including -0.0, is not written, so -0.0 reads back as 0.0.
      if (Scale != 0D) {
        output.WriteRawTag(9);
        output.WriteDouble(Scale);
      }
      if (Offset != 0D) {
        // Tag 17 is (2 << 3) | 1, which is field 2 as a fixed 64-bit value.
        output.WriteRawTag(17);
        output.WriteDouble(Offset);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Scale != 0D) {
        // One tag byte plus eight bytes for the double; for Scale = 1.5 and Offset = 0 the size is
        // 9.
        size += 1 + 8;
      }
      if (Offset != 0D) {
        size += 1 + 8;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ScaleOffset other) {
      if (other == null) {
        return;
      }
      // Only non-zero values overwrite, so a merge cannot reset a field to zero. For example, this
      // = {Scale 2, Offset 5} merged with other = {Scale 0, Offset 3} gives {Scale 2, Offset 3}.
      if (other.Scale != 0D) {
        Scale = other.Scale;
      }
      if (other.Offset != 0D) {
        Offset = other.Offset;
      }
      // Appends the other message's unknown fields to this one's; either set may be null.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // The stream calls back into InternalMergeFrom below, which does the actual field decoding.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks the end of a group; returning here gives control back to the caller
        // that is reading the enclosing group.
        if ((tag & 7) == 4) {
          return;
        }
        switch(tag) {
          default:
            // A tag other than 9 or 17 is stored as an unknown field rather than rejected, even
            // when it is field 1 or 2 sent with a different wire type.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 9: {
            // When field 1 appears more than once, each read overwrites the last, so the final
            // value in the stream wins.
            Scale = input.ReadDouble();
            break;
          }
          case 17: {
            Offset = input.ReadDouble();
            break;
          }
        }
      }
    }

  }
}

#endregion Designer generated code
