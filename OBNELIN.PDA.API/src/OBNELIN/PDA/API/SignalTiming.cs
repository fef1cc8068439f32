/*
 * Groups eight optional Time sub-messages into one protobuf message that supports binary
 * serialization, merging, deep copying and value equality. A field is absent when it is null. The
 * write path, CalculateSize, GetHashCode and MergeFrom all test each backing field for null, so a
 * null field takes no bytes. A field holding an empty Time is still written, as a tag followed by
 * a zero length. Merging and parsing never swap out an existing Time: they create one only when
 * the field is null and then merge into it, so repeated data for one field is combined.
 * Unrecognised tags are kept and written out again after the known fields.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OBNELIN.PDA.API {

  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class SignalTiming : pb::IMessage<SignalTiming>, global::System.IEquatable<SignalTiming>, pb::IDeepCloneable<SignalTiming>, pb::IBufferMessage {
    /// <summary>
    /// The factory gives the library an empty instance, which it then fills through MergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<SignalTiming> _parser = new pb::MessageParser<SignalTiming>(() => new SignalTiming());
    /// <summary>
    /// Stays null until an unrecognised field is parsed or merged in; each method that uses it
    /// checks for null first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SignalTiming> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks up position 13 in the MessageTypes list of ConfigurationReflection.Descriptor, one
      // past ScaleOffset's 12, so this index has to line up with that list.
      get { return global::OBNELIN.PDA.API.ConfigurationReflection.Descriptor.MessageTypes[13]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SignalTiming() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SignalTiming(SignalTiming other) : this() {
      // Each non-null Time is cloned, so the copy shares no sub-message with the original; a null
      // field stays null in the copy.
      propagationDelay_ = other.propagationDelay_ != null ? other.propagationDelay_.Clone() : null;
      trackingError_ = other.trackingError_ != null ? other.trackingError_.Clone() : null;
      transferDelay_ = other.transferDelay_ != null ? other.transferDelay_.Clone() : null;
      measurementDelay_ = other.measurementDelay_ != null ? other.measurementDelay_.Clone() : null;
      offset_ = other.offset_ != null ? other.offset_.Clone() : null;
      measuredTuning_ = other.measuredTuning_ != null ? other.measuredTuning_.Clone() : null;
      txTransferDelay_ = other.txTransferDelay_ != null ? other.txTransferDelay_.Clone() : null;
      rxTransferDelay_ = other.rxTransferDelay_ != null ? other.rxTransferDelay_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SignalTiming Clone() {
      // A deep copy, built by the copy constructor above.
      return new SignalTiming(this);
    }

    /// <summary>Field number for the "propagation_delay" field.</summary>
    public const int PropagationDelayFieldNumber = 1;
    /// <summary>
    /// Null means the field is absent, and it is then left out of equality, hashing and the wire
    /// output.
    /// </summary>
    private global::OBNELIN.PDA.API.Time propagationDelay_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::OBNELIN.PDA.API.Time PropagationDelay {
      get { return propagationDelay_; }
      set {
        // The setter keeps the given reference as it is, so the caller and this message share that
        // Time from then on. Assigning null clears the field, and no setter here checks its value.
        propagationDelay_ = value;
      }
    }

    /// <summary>Field number for the "tracking_error" field.</summary>
    public const int TrackingErrorFieldNumber = 2;
    private global::OBNELIN.PDA.API.Time trackingError_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::OBNELIN.PDA.API.Time TrackingError {
      get { return trackingError_; }
      set {
        trackingError_ = value;
      }
    }

    /// <summary>Field number for the "transfer_delay" field.</summary>
    public const int TransferDelayFieldNumber = 3;
    private global::OBNELIN.PDA.API.Time transferDelay_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::OBNELIN.PDA.API.Time TransferDelay {
      get { return transferDelay_; }
      set {
        transferDelay_ = value;
      }
    }

    /// <summary>Field number for the "measurement_delay" field.</summary>
    public const int MeasurementDelayFieldNumber = 4;
    private global::OBNELIN.PDA.API.Time measurementDelay_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::OBNELIN.PDA.API.Time MeasurementDelay {
      get { return measurementDelay_; }
      set {
        measurementDelay_ = value;
      }
    }

    /// <summary>Field number for the "offset" field.</summary>
    public const int OffsetFieldNumber = 5;
    /// <summary>
    /// This Offset is a Time sub-message, field number 5, and is distinct from the double Offset in
    /// ScaleOffset.
    /// </summary>
    private global::OBNELIN.PDA.API.Time offset_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::OBNELIN.PDA.API.Time Offset {
      get { return offset_; }
      set {
        offset_ = value;
      }
    }

    /// <summary>Field number for the "measured_tuning" field.</summary>
    public const int MeasuredTuningFieldNumber = 6;
    private global::OBNELIN.PDA.API.Time measuredTuning_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::OBNELIN.PDA.API.Time MeasuredTuning {
      get { return measuredTuning_; }
      set {
        measuredTuning_ = value;
      }
    }

    /// <summary>Field number for the "tx_transfer_delay" field.</summary>
    public const int TxTransferDelayFieldNumber = 7;
    /// <summary>
    /// Field 7 is the transmit-side counterpart of the receive-side field 8 below; the two are
    /// serialized independently.
    /// </summary>
    private global::OBNELIN.PDA.API.Time txTransferDelay_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::OBNELIN.PDA.API.Time TxTransferDelay {
      get { return txTransferDelay_; }
      set {
        txTransferDelay_ = value;
      }
    }

    /// <summary>Field number for the "rx_transfer_delay" field.</summary>
    public const int RxTransferDelayFieldNumber = 8;
    private global::OBNELIN.PDA.API.Time rxTransferDelay_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::OBNELIN.PDA.API.Time RxTransferDelay {
      get { return rxTransferDelay_; }
      set {
        rxTransferDelay_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as SignalTiming);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SignalTiming other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The static object.Equals returns true when both sides are null and false when only one is;
      // otherwise it defers to the Time's own Equals. As a result, an absent field and an empty
      // Time are not equal.
      if (!object.Equals(PropagationDelay, other.PropagationDelay)) return false;
      if (!object.Equals(TrackingError, other.TrackingError)) return false;
      if (!object.Equals(TransferDelay, other.TransferDelay)) return false;
      if (!object.Equals(MeasurementDelay, other.MeasurementDelay)) return false;
      if (!object.Equals(Offset, other.Offset)) return false;
      if (!object.Equals(MeasuredTuning, other.MeasuredTuning)) return false;
      if (!object.Equals(TxTransferDelay, other.TxTransferDelay)) return false;
      if (!object.Equals(RxTransferDelay, other.RxTransferDelay)) return false;
      // Unknown fields count too: two messages with matching known fields but different unknown
      // data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Only present fields are XORed into the hash, so an absent field adds nothing. XOR does not
      // depend on order, and two equal hashes cancel out, which is allowed because only equal
      // messages need to hash alike.
      if (propagationDelay_ != null) hash ^= PropagationDelay.GetHashCode();
      if (trackingError_ != null) hash ^= TrackingError.GetHashCode();
      if (transferDelay_ != null) hash ^= TransferDelay.GetHashCode();
      if (measurementDelay_ != null) hash ^= MeasurementDelay.GetHashCode();
      if (offset_ != null) hash ^= Offset.GetHashCode();
      if (measuredTuning_ != null) hash ^= MeasuredTuning.GetHashCode();
      if (txTransferDelay_ != null) hash ^= TxTransferDelay.GetHashCode();
      if (rxTransferDelay_ != null) hash ^= RxTransferDelay.GetHashCode();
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
      if (propagationDelay_ != null) {
        // Tag 10 is (1 << 3) | 2, which is field 1 with wire type 2, length-delimited.
        // WriteMessage writes the Time's length first and then its bytes.
        output.WriteRawTag(10);
        output.WriteMessage(PropagationDelay);
      }
      if (trackingError_ != null) {
        // Tags rise by 8 for each field number: 18, 26, 34, 42, 50, 58 and 66 are fields 2 to 8,
        // all length-delimited. Fields are emitted in field-number order.
        output.WriteRawTag(18);
        output.WriteMessage(TrackingError);
      }
      if (transferDelay_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(TransferDelay);
      }
      if (measurementDelay_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(MeasurementDelay);
      }
      if (offset_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(Offset);
      }
      if (measuredTuning_ != null) {
        output.WriteRawTag(50);
        output.WriteMessage(MeasuredTuning);
      }
      if (txTransferDelay_ != null) {
        output.WriteRawTag(58);
        output.WriteMessage(TxTransferDelay);
      }
      if (rxTransferDelay_ != null) {
        output.WriteRawTag(66);
        output.WriteMessage(RxTransferDelay);
      }
      if (_unknownFields != null) {
        // Unknown fields always go last, after field 8.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (propagationDelay_ != null) {
        // One byte for the tag, since every field number here is at most 15, plus
        // ComputeMessageSize, which counts the length prefix and the Time's body. For a Time with
        // a 4-byte body this adds 1 + 1 + 4 = 6.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(PropagationDelay);
      }
      if (trackingError_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(TrackingError);
      }
      if (transferDelay_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(TransferDelay);
      }
      if (measurementDelay_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(MeasurementDelay);
      }
      if (offset_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Offset);
      }
      if (measuredTuning_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(MeasuredTuning);
      }
      if (txTransferDelay_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(TxTransferDelay);
      }
      if (rxTransferDelay_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(RxTransferDelay);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SignalTiming other) {
      // Merging from null changes nothing.
      if (other == null) {
        return;
      }
      // When other has a Time and this field is null, an empty Time is created first, so the
      // values are copied in rather than the reference being shared. When both have one, the
      // existing Time is merged into rather than replaced.
      if (other.propagationDelay_ != null) {
        if (propagationDelay_ == null) {
          PropagationDelay = new global::OBNELIN.PDA.API.Time();
        }
        PropagationDelay.MergeFrom(other.PropagationDelay);
      }
      if (other.trackingError_ != null) {
        if (trackingError_ == null) {
          TrackingError = new global::OBNELIN.PDA.API.Time();
        }
        TrackingError.MergeFrom(other.TrackingError);
      }
      if (other.transferDelay_ != null) {
        if (transferDelay_ == null) {
          TransferDelay = new global::OBNELIN.PDA.API.Time();
        }
        TransferDelay.MergeFrom(other.TransferDelay);
      }
      if (other.measurementDelay_ != null) {
        if (measurementDelay_ == null) {
          MeasurementDelay = new global::OBNELIN.PDA.API.Time();
        }
        MeasurementDelay.MergeFrom(other.MeasurementDelay);
      }
      if (other.offset_ != null) {
        if (offset_ == null) {
          Offset = new global::OBNELIN.PDA.API.Time();
        }
        Offset.MergeFrom(other.Offset);
      }
      if (other.measuredTuning_ != null) {
        if (measuredTuning_ == null) {
          MeasuredTuning = new global::OBNELIN.PDA.API.Time();
        }
        MeasuredTuning.MergeFrom(other.MeasuredTuning);
      }
      if (other.txTransferDelay_ != null) {
        if (txTransferDelay_ == null) {
          TxTransferDelay = new global::OBNELIN.PDA.API.Time();
        }
        TxTransferDelay.MergeFrom(other.TxTransferDelay);
      }
      if (other.rxTransferDelay_ != null) {
        if (rxTransferDelay_ == null) {
          RxTransferDelay = new global::OBNELIN.PDA.API.Time();
        }
        RxTransferDelay.MergeFrom(other.RxTransferDelay);
      }
      // Appends the other message's unknown fields to this one's; either set may be null.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // The stream calls back into InternalMergeFrom below, which decodes each tag.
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
        // The default label is written first, but a switch matches by value and not by position,
        // so it only catches tags that match none of the eight cases.
        switch(tag) {
          default:
            // A tag that is not listed is kept as an unknown field, even when it is one of fields
            // 1 to 8 sent with a wire type other than 2.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A Time is created only when the field is null, and ReadMessage merges into it. If
            // field 1 appears twice in the stream, the two encodings are combined rather than the
            // second replacing the first.
            if (propagationDelay_ == null) {
              PropagationDelay = new global::OBNELIN.PDA.API.Time();
            }
            input.ReadMessage(PropagationDelay);
            break;
          }
          case 18: {
            if (trackingError_ == null) {
              TrackingError = new global::OBNELIN.PDA.API.Time();
            }
            input.ReadMessage(TrackingError);
            break;
          }
          case 26: {
            if (transferDelay_ == null) {
              TransferDelay = new global::OBNELIN.PDA.API.Time();
            }
            input.ReadMessage(TransferDelay);
            break;
          }
          case 34: {
            if (measurementDelay_ == null) {
              MeasurementDelay = new global::OBNELIN.PDA.API.Time();
            }
            input.ReadMessage(MeasurementDelay);
            break;
          }
          case 42: {
            if (offset_ == null) {
              Offset = new global::OBNELIN.PDA.API.Time();
            }
            input.ReadMessage(Offset);
            break;
          }
          case 50: {
            if (measuredTuning_ == null) {
              MeasuredTuning = new global::OBNELIN.PDA.API.Time();
            }
            input.ReadMessage(MeasuredTuning);
            break;
          }
          case 58: {
            if (txTransferDelay_ == null) {
              TxTransferDelay = new global::OBNELIN.PDA.API.Time();
            }
            input.ReadMessage(TxTransferDelay);
            break;
          }
          case 66: {
            if (rxTransferDelay_ == null) {
              RxTransferDelay = new global::OBNELIN.PDA.API.Time();
            }
            // The same create-then-merge step as the cases above, for field 8 with tag 66.
            input.ReadMessage(RxTransferDelay);
            break;
          }
        }
      }
    }

  }
}

#endregion Designer generated code
