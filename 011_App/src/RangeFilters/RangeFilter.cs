/*
 * Holds a protobuf message with five optional 64-bit values, one optional flag and two lists of
 * 64-bit values, and converts it to and from the binary wire format. Presence of each optional
 * value is tracked in one bit mask. The getters, Has and Clear members, equality, hashing, sizing,
 * writing and merging all read that mask, so a field counts only while its bit is set. Parsing
 * through Parser or MergeFrom(CodedInputStream) runs InternalMergeFrom, and WriteTo runs
 * InternalWriteTo; CalculateSize must count exactly the bytes InternalWriteTo emits. Tags this
 * class does not recognise are kept in unknownFields and written back out unchanged.
 */
using System;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
namespace RangeFilters {
  public sealed class RangeFilter : pb::IMessage<RangeFilter>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One shared parser for every caller; its factory supplies an empty instance, which the parse
    /// then fills.
    /// </summary>
    private static readonly pb::MessageParser<RangeFilter> parser = new pb::MessageParser<RangeFilter>(() => new RangeFilter());
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged; writing, sizing and hashing skip it
    /// while it is null.
    /// </summary>
    private pb::UnknownFieldSet unknownFields;
    /// <summary>
    /// Presence bits: 1 Const, 2 Lt, 4 Lte, 8 Gt, 16 Gte, 32 IgnoreEmpty. For example, after
    /// setting Lt and Gte the mask is 2 | 16 = 18.
    /// </summary>
    private int hasBits0;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<RangeFilter> Parser => parser;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor StaticDescriptor => ProtoDescriptors.ValidateReflection.Y9RvjRD7c().MessageTypes[4];
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      [global::System.Diagnostics.DebuggerNonUserCode]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      get { return StaticDescriptor; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RangeFilter() {
      // The lists are created here and are readonly with no setter, so In and NotIn are never null
      // and callers change their contents in place.
      in_ = new pbc::RepeatedField<long>();
      notIn_ = new pbc::RepeatedField<long>();
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RangeFilter(RangeFilter other) : this() {
      // The presence bits are copied together with the raw values, so a cleared field's stale
      // backing value is copied too but still reads as the default.
      hasBits0 = other.hasBits0;
      const_ = other.const_;
      lt_ = other.lt_;
      lte_ = other.lte_;
      gt_ = other.gt_;
      gte_ = other.gte_;
      // The lists are cloned so that the copy and the source never share a list.
      in_ = other.in_.Clone();
      notIn_ = other.notIn_.Clone();
      ignoreEmpty_ = other.ignoreEmpty_;
      unknownFields = pb::UnknownFieldSet.Clone(other.unknownFields);
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RangeFilter Clone() {
      return new RangeFilter(this);
    }
    private static readonly long ConstDefaultValue = default;
    private long const_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long Const {
      // Returns 0 while bit 1 is unset, even if const_ still holds an older value, because
      // ClearConst only drops the bit.
      get { if ((hasBits0 & 1) != 0) { return const_; } else {
        return ConstDefaultValue;
      } }
      set {
        // Setting any value, including 0, marks the field present, so it is written to the wire.
        hasBits0 |= 1;
        const_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasConst {
      get { return (hasBits0 & 1) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearConst() {
      // Only the bit is cleared; const_ keeps its value, but the getter hides it and
      // InternalWriteTo skips it.
      hasBits0 &= ~1;
    }
    private static readonly long LtDefaultValue = default;
    private long lt_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long Lt {
      // Same presence pattern as Const, using bit 2.
      get { if ((hasBits0 & 2) != 0) { return lt_; } else {
        return LtDefaultValue;
      } }
      set {
        hasBits0 |= 2;
        lt_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasLt {
      get { return (hasBits0 & 2) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearLt() {
      hasBits0 &= ~2;
    }
    private static readonly long LteDefaultValue = default;
    private long lte_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long Lte {
      // Same presence pattern, using bit 4.
      get { if ((hasBits0 & 4) != 0) { return lte_; } else {
        return LteDefaultValue;
      } }
      set {
        hasBits0 |= 4;
        lte_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasLte {
      get { return (hasBits0 & 4) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearLte() {
      hasBits0 &= ~4;
    }
    private static readonly long GtDefaultValue = default;
    private long gt_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long Gt {
      // Same presence pattern, using bit 8.
      get { if ((hasBits0 & 8) != 0) { return gt_; } else {
        return GtDefaultValue;
      } }
      set {
        hasBits0 |= 8;
        gt_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasGt {
      get { return (hasBits0 & 8) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearGt() {
      hasBits0 &= ~8;
    }
    private static readonly long GteDefaultValue = default;
    private long gte_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long Gte {
      // Same presence pattern, using bit 16.
      get { if ((hasBits0 & 16) != 0) { return gte_; } else {
        return GteDefaultValue;
      } }
      set {
        hasBits0 |= 16;
        gte_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasGte {
      get { return (hasBits0 & 16) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearGte() {
      hasBits0 &= ~16;
    }
    /// <summary>
    /// Tag 48 is (6 &lt;&lt; 3) | 0, which is field 6 with the varint wire type, so each element is
    /// written with its own tag.
    /// </summary>
    private static readonly pb::FieldCodec<long> InCodec = pb::FieldCodec.ForInt64(48);
    private readonly pbc::RepeatedField<long> in_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<long> In {
      get { return in_; }
    }
    /// <summary>
    /// Tag 56 is (7 &lt;&lt; 3) | 0, which is field 7 as separate varints; the parser also accepts
    /// the packed form, tag 58.
    /// </summary>
    private static readonly pb::FieldCodec<long> NotInCodec = pb::FieldCodec.ForInt64(56);
    private readonly pbc::RepeatedField<long> notIn_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<long> NotIn {
      get { return notIn_; }
    }
    private static readonly bool IgnoreEmptyDefaultValue = default;
    private bool ignoreEmpty_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool IgnoreEmpty {
      // Same presence pattern, using bit 32; the default is false.
      get { if ((hasBits0 & 32) != 0) { return ignoreEmpty_; } else {
        return IgnoreEmptyDefaultValue;
      } }
      set {
        hasBits0 |= 32;
        ignoreEmpty_ = value;
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasIgnoreEmpty {
      get { return (hasBits0 & 32) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearIgnoreEmpty() {
      hasBits0 &= ~32;
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // A non-RangeFilter argument becomes null through the cast, so the result is false.
      return Equals(other as RangeFilter);
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(RangeFilter other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Comparison goes through the getters, so an unset field equals one explicitly set to 0 or
      // false. The lists are compared element by element in order.
      if (Const != other.Const) return false;
      if (Lt != other.Lt) return false;
      if (Lte != other.Lte) return false;
      if (Gt != other.Gt) return false;
      if (Gte != other.Gte) return false;
      if(!in_.Equals(other.in_)) return false;
      if(!notIn_.Equals(other.notIn_)) return false;
      if (IgnoreEmpty != other.IgnoreEmpty) return false;
      return Equals(unknownFields, other.unknownFields);
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts from 1 and XORs in the hash of each present field, both lists and the unknown set.
      int hash = 1;
      if (HasConst) hash ^= Const.GetHashCode();
      if (HasLt) hash ^= Lt.GetHashCode();
      if (HasLte) hash ^= Lte.GetHashCode();
      if (HasGt) hash ^= Gt.GetHashCode();
      if (HasGte) hash ^= Gte.GetHashCode();
      hash ^= in_.GetHashCode();
      hash ^= notIn_.GetHashCode();
      if (HasIgnoreEmpty) hash ^= IgnoreEmpty.GetHashCode();
      if (unknownFields != null) {
        hash ^= unknownFields.GetHashCode();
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
      // WriteRawMessage calls back into InternalWriteTo through the IBufferMessage interface.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in field-number order. Each present scalar is one tag byte followed by
      // a varint, where tag = field number << 3 | wire type: 8 is field 1, 40 is field 5 and 64 is
      // field 8.
      if (HasConst) {
        output.WriteRawTag(8);
        output.WriteInt64(Const);
      }
      if (HasLt) {
        output.WriteRawTag(16);
        output.WriteInt64(Lt);
      }
      if (HasLte) {
        output.WriteRawTag(24);
        output.WriteInt64(Lte);
      }
      if (HasGt) {
        output.WriteRawTag(32);
        output.WriteInt64(Gt);
      }
      if (HasGte) {
        output.WriteRawTag(40);
        output.WriteInt64(Gte);
      }
      // An empty list writes no bytes.
      in_.WriteTo(ref output, InCodec);
      notIn_.WriteTo(ref output, NotInCodec);
      if (HasIgnoreEmpty) {
        output.WriteRawTag(64);
        output.WriteBool(IgnoreEmpty);
      }
      // Unknown fields are written last, so data under unrecognised tags survives a
      // parse-and-write round trip.
      if (unknownFields != null) {
        unknownFields.WriteTo(ref output);
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must mirror InternalWriteTo step for step. For example, Lt = 300 costs 1 tag byte plus 2
      // varint bytes, which is 3; a negative value takes 10 varint bytes.
      int size = 0;
      if (HasConst) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Const);
      }
      if (HasLt) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Lt);
      }
      if (HasLte) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Lte);
      }
      if (HasGt) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Gt);
      }
      if (HasGte) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Gte);
      }
      size += in_.CalculateSize(InCodec);
      size += notIn_.CalculateSize(NotInCodec);
      if (HasIgnoreEmpty) {
        // One tag byte plus one byte for the bool.
        size += 1 + 1;
      }
      if (unknownFields != null) {
        size += unknownFields.CalculateSize();
      }
      return size;
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(RangeFilter other) {
      // A null source merges nothing and leaves this message unchanged.
      if (other == null) {
        return;
      }
      // Only fields present in other overwrite this message; its unset fields leave the current
      // values and presence bits alone.
      if (other.HasConst) {
        Const = other.Const;
      }
      if (other.HasLt) {
        Lt = other.Lt;
      }
      if (other.HasLte) {
        Lte = other.Lte;
      }
      if (other.HasGt) {
        Gt = other.Gt;
      }
      if (other.HasGte) {
        Gte = other.Gte;
      }
      // The lists are appended, not replaced: In [1, 2] merged with [3] gives [1, 2, 3], and
      // duplicates are kept.
      in_.Add(other.in_);
      notIn_.Add(other.notIn_);
      if (other.HasIgnoreEmpty) {
        IgnoreEmpty = other.IgnoreEmpty;
      }
      // Unknown fields from both messages are combined.
      unknownFields = pb::UnknownFieldSet.MergeFrom(unknownFields, other.unknownFields);
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage calls back into InternalMergeFrom.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length limit, which ends the
      // loop. If a scalar tag appears more than once, the last occurrence wins, and the setters
      // mark each field present.
      while ((tag = input.ReadTag()) != 0)
      switch(tag) {
        default:
          // Unrecognised tags are stored rather than dropped, so InternalWriteTo can emit them
          // again.
          unknownFields = pb::UnknownFieldSet.MergeFieldFrom(unknownFields, ref input);
          break;
        case 8: {
            Const = input.ReadInt64();
            break;
          }
        case 16: {
            Lt = input.ReadInt64();
            break;
          }
        case 24: {
            Lte = input.ReadInt64();
            break;
          }
        case 32: {
            Gt = input.ReadInt64();
            break;
          }
        case 40: {
            Gte = input.ReadInt64();
            break;
          }
        // 50 is the packed length-delimited form and 48 is a single varint element; AddEntriesFrom
        // reads either form and appends to the list.
        case 50:
        case 48: {
            in_.AddEntriesFrom(ref input, InCodec);
            break;
          }
        // 58 is the packed form of field 7 and 56 is a single element; both append.
        case 58:
        case 56: {
            notIn_.AddEntriesFrom(ref input, NotInCodec);
            break;
          }
        case 64: {
            // Field 8 is read as a varint bool and marks IgnoreEmpty as present.
            IgnoreEmpty = input.ReadBool();
            break;
          }
      }
    }
  }
}
