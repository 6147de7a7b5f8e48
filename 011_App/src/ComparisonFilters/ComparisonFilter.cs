/*
 * Holds an integer comparison filter as a protobuf message: an equality value, four bounds,
 * include and exclude lists of values, and an ignore-empty flag. Each scalar has a presence bit in
 * _hasBits0. Setters set the bit, getters fall back to static defaults when the bit is clear, and
 * Clear methods only drop the bit. WriteTo and CalculateSize emit only present scalars plus both
 * lists, all as zigzag sint64. MergeFrom reads tags in a loop, routes them through the same
 * setters and keeps unrecognised fields; the static constructor prepares the parser, defaults and
 * list codecs before first use.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace ComparisonFilters {
  public sealed class ComparisonFilter : IMessage<ComparisonFilter>, IBufferMessage {
    private static readonly MessageParser<ComparisonFilter> _parser;
    private UnknownFieldSet _unknownFields;
    /// <summary>
    /// Presence bits for the six optional scalars: 1 Const, 2 LessThan, 4 LessThanOrEqual, 8
    /// GreaterThan, 16 GreaterThanOrEqual, 32 IgnoreEmpty. The two lists have no bit; an empty list
    /// simply writes nothing.
    /// </summary>
    private int _hasBits0;
    private static readonly long ConstDefaultValue;
    private long _const_;
    private static readonly long LtDefaultValue;
    private long lt_;
    private static readonly long LteDefaultValue;
    private long lte_;
    private static readonly long GtDefaultValue;
    private long gt_;
    private static readonly long GteDefaultValue;
    private long gte_;
    /// <summary>
    /// Its tag, 48, is field 6 with the varint wire type, so each list entry is written with its
    /// own tag rather than as one packed block.
    /// </summary>
    private static readonly FieldCodec<long> _repeated_in_codec;
    private readonly RepeatedField<long> in_;
    private static readonly FieldCodec<long> _repeated_notIn_codec;
    private readonly RepeatedField<long> notIn_;
    private static readonly bool IgnoreEmptyDefaultValue;
    private bool ignoreEmpty_;

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static MessageParser<ComparisonFilter> Parser { get { return _parser; } }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor {
      // Resolved by index into the reflection class's message types, so the index must match this
      // message's position there.
      get { return ProtoDescriptors.ValidateReflection.Y9RvjRD7c().MessageTypes[8]; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor {
      get { return Descriptor; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ComparisonFilter() {
      ProtoRuntime.InitializationHelper.trA6B5kNSuB();
      // Both lists are created here and are never null; InValues and NotIn hand them out directly
      // for callers to edit in place.
      in_ = new RepeatedField<long>();
      notIn_ = new RepeatedField<long>();
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ComparisonFilter(ComparisonFilter a) : this() {
      ProtoRuntime.InitializationHelper.trA6B5kNSuB();
      // The bits are copied together with the backing values, so a field cleared in the source
      // still reads as its default in the copy even though its old value is carried over.
      _hasBits0 = a._hasBits0;
      _const_ = a._const_;
      lt_ = a.lt_;
      lte_ = a.lte_;
      gt_ = a.gt_;
      gte_ = a.gte_;
      in_ = a.in_.Clone();
      notIn_ = a.notIn_.Clone();
      ignoreEmpty_ = a.ignoreEmpty_;
      _unknownFields = UnknownFieldSet.Clone(a._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ComparisonFilter Clone() {
      return new ComparisonFilter(this);
    }

    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [DebuggerNonUserCode]
    public long Const {
      // After ClearEqualTo the old _const_ stays in memory but this getter returns 0, the default.
      get { return HasEqualTo ? _const_ : ConstDefaultValue; }
      set {
        // Setting marks the field present even for 0, so Const = 0 is serialized while an unset
        // Const is not.
        _hasBits0 |= 1;
        _const_ = value;
      }
    }
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [DebuggerNonUserCode]
    public bool HasEqualTo {
      get { return (_hasBits0 & 1) != 0; }
    }
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [DebuggerNonUserCode]
    public void ClearEqualTo() {
      // Only the bit is dropped; the backing value is left as it was and stays hidden behind the
      // getter.
      _hasBits0 &= ~1;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long LessThan {
      get { return HasLessThan ? lt_ : LtDefaultValue; }
      set {
        _hasBits0 |= 2;
        lt_ = value;
      }
    }
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [DebuggerNonUserCode]
    public bool HasLessThan {
      get { return (_hasBits0 & 2) != 0; }
    }
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [DebuggerNonUserCode]
    public void ClearLessThan() {
      _hasBits0 &= ~2;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long LessThanOrEqual {
      get { return HasLessThanOrEqual ? lte_ : LteDefaultValue; }
      set {
        _hasBits0 |= 4;
        lte_ = value;
      }
    }
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [DebuggerNonUserCode]
    public bool HasLessThanOrEqual {
      get { return (_hasBits0 & 4) != 0; }
    }
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [DebuggerNonUserCode]
    public void ClearLessThanOrEqual() {
      _hasBits0 &= ~4;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long GreaterThan {
      get { return HasGreaterThan ? gt_ : GtDefaultValue; }
      set {
        _hasBits0 |= 8;
        gt_ = value;
      }
    }
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [DebuggerNonUserCode]
    public bool HasGreaterThan {
      get { return (_hasBits0 & 8) != 0; }
    }
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [DebuggerNonUserCode]
    public void ClearGreaterThan() {
      _hasBits0 &= ~8;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long GreaterThanOrEqual {
      get { return HasGreaterThanOrEqual ? gte_ : GteDefaultValue; }
      set {
        _hasBits0 |= 16;
        gte_ = value;
      }
    }
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [DebuggerNonUserCode]
    public bool HasGreaterThanOrEqual {
      get { return (_hasBits0 & 16) != 0; }
    }
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [DebuggerNonUserCode]
    public void ClearGreaterThanOrEqual() {
      _hasBits0 &= ~16;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RepeatedField<long> InValues {
      get { return in_; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RepeatedField<long> NotIn {
      get { return notIn_; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool IgnoreEmpty {
      get { return HasIgnoreEmpty ? ignoreEmpty_ : IgnoreEmptyDefaultValue; }
      set {
        _hasBits0 |= 32;
        ignoreEmpty_ = value;
      }
    }
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [DebuggerNonUserCode]
    public bool HasIgnoreEmpty {
      get { return (_hasBits0 & 32) != 0; }
    }
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [DebuggerNonUserCode]
    public void ClearIgnoreEmpty() {
      _hasBits0 &= ~32;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object a) {
      // The as cast yields null for any other type, which the typed overload treats as unequal.
      return Equals(a as ComparisonFilter);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ComparisonFilter a) {
      if (ReferenceEquals(a, null)) {
        return false;
      }
      if (ReferenceEquals(a, this)) {
        return true;
      }
      // Values are compared through the getters, not the bits, so an unset Const and Const = 0
      // both read 0 and compare equal.
      if (Const != a.Const) return false;
      if (LessThan != a.LessThan) return false;
      if (LessThanOrEqual != a.LessThanOrEqual) return false;
      if (GreaterThan != a.GreaterThan) return false;
      if (GreaterThanOrEqual != a.GreaterThanOrEqual) return false;
      // RepeatedField equality compares element by element in order, so [1,2] and [2,1] differ.
      if(!in_.Equals(a.in_)) return false;
      if(!notIn_.Equals(a.notIn_)) return false;
      if (IgnoreEmpty != a.IgnoreEmpty) return false;
      return Equals(_unknownFields, a._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Only present fields are mixed in; a field set to 0 XORs 0L.GetHashCode(), which is 0, so
      // it hashes like the unset case and stays consistent with Equals.
      if (HasEqualTo) hash ^= Const.GetHashCode();
      if (HasLessThan) hash ^= LessThan.GetHashCode();
      if (HasLessThanOrEqual) hash ^= LessThanOrEqual.GetHashCode();
      if (HasGreaterThan) hash ^= GreaterThan.GetHashCode();
      if (HasGreaterThanOrEqual) hash ^= GreaterThanOrEqual.GetHashCode();
      hash ^= in_.GetHashCode();
      hash ^= notIn_.GetHashCode();
      if (HasIgnoreEmpty) hash ^= IgnoreEmpty.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces JSON diagnostic text that includes the field values.
      return JsonFormatter.ToDiagnosticString(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream a) {
      // WriteRawMessage calls back into InternalWriteTo below.
      a.WriteRawMessage(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext a) {
      if (HasEqualTo) {
        // Tag 8 is field 1 shifted left three bits with varint wire type 0; fields 2–5 follow as
        // 16, 24, 32 and 40. Zigzag maps -1 to 1 and 1 to 2, so small negative bounds stay short.
        a.WriteRawTag(8);
        a.WriteSInt64(Const);
      }
      if (HasLessThan) {
        a.WriteRawTag(16);
        a.WriteSInt64(LessThan);
      }
      if (HasLessThanOrEqual) {
        a.WriteRawTag(24);
        a.WriteSInt64(LessThanOrEqual);
      }
      if (HasGreaterThan) {
        a.WriteRawTag(32);
        a.WriteSInt64(GreaterThan);
      }
      if (HasGreaterThanOrEqual) {
        a.WriteRawTag(40);
        a.WriteSInt64(GreaterThanOrEqual);
      }
      // Lists come after the bound fields and before IgnoreEmpty, each entry with its codec's tag;
      // an empty list writes no bytes.
      in_.WriteTo(ref a, _repeated_in_codec);
      notIn_.WriteTo(ref a, _repeated_notIn_codec);
      if (HasIgnoreEmpty) {
        // 64 is field 8 with the varint wire type; the bool takes one byte.
        a.WriteRawTag(64);
        a.WriteBool(IgnoreEmpty);
      }
      // Unrecognised fields read earlier are written last so they survive a read–write round trip.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref a);
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (HasEqualTo) {
        // Every tag here is below 128, so it takes one byte. For example Const = -3 zigzags to 5,
        // one varint byte, adding 2 to size.
        size += 1 + CodedOutputStream.ComputeSInt64Size(Const);
      }
      if (HasLessThan) {
        size += 1 + CodedOutputStream.ComputeSInt64Size(LessThan);
      }
      if (HasLessThanOrEqual) {
        size += 1 + CodedOutputStream.ComputeSInt64Size(LessThanOrEqual);
      }
      if (HasGreaterThan) {
        size += 1 + CodedOutputStream.ComputeSInt64Size(GreaterThan);
      }
      if (HasGreaterThanOrEqual) {
        size += 1 + CodedOutputStream.ComputeSInt64Size(GreaterThanOrEqual);
      }
      size += in_.CalculateSize(_repeated_in_codec);
      size += notIn_.CalculateSize(_repeated_notIn_codec);
      if (HasIgnoreEmpty) {
        // One tag byte plus one byte for the bool value.
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      // Each branch must agree with the matching branch in InternalWriteTo; a field added to one
      // needs the same handling in the other.
      return size;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ComparisonFilter a) {
      // A null source leaves this message unchanged.
      if (a == null) {
        return;
      }
      // Only scalars present in the source are copied, through the setters so their bits are set
      // here too; absent source fields keep this message's own values.
      if (a.HasEqualTo) {
        Const = a.Const;
      }
      if (a.HasLessThan) {
        LessThan = a.LessThan;
      }
      if (a.HasLessThanOrEqual) {
        LessThanOrEqual = a.LessThanOrEqual;
      }
      if (a.HasGreaterThan) {
        GreaterThan = a.GreaterThan;
      }
      if (a.HasGreaterThanOrEqual) {
        GreaterThanOrEqual = a.GreaterThanOrEqual;
      }
      // Lists are appended, not replaced or deduplicated: [1,2] merged with [2,3] gives [1,2,2,3].
      in_.Add(a.in_);
      notIn_.Add(a.notIn_);
      if (a.HasIgnoreEmpty) {
        IgnoreEmpty = a.IgnoreEmpty;
      }
      _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, a._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream a) {
      // ReadRawMessage calls back into InternalMergeFrom below.
      a.ReadRawMessage(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext a) {
      uint tag;
      // ReadTag returns 0 at the end of input or of the current message's limit, which ends the
      // loop. A scalar that appears twice keeps its last value, since each read overwrites.
      while ((tag = a.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Tags this message doesn't know are stored rather than dropped, so WriteTo emits them
            // again.
            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref a);
            break;
          case 8: {
            Const = a.ReadSInt64();
            break;
          }
          case 16: {
            LessThan = a.ReadSInt64();
            break;
          }
          case 24: {
            LessThanOrEqual = a.ReadSInt64();
            break;
          }
          case 32: {
            GreaterThan = a.ReadSInt64();
            break;
          }
          case 40: {
            GreaterThanOrEqual = a.ReadSInt64();
            break;
          }
          // 50 is field 6 with the length-delimited wire type, which holds a packed run, while 48
          // holds one varint; AddEntriesFrom accepts either, so both encodings parse.
          case 50:
          case 48: {
            in_.AddEntriesFrom(ref a, _repeated_in_codec);
            break;
          }
          // 58 and 56 are the packed and single-value forms of field 7, handled like field 6.
          case 58:
          case 56: {
            notIn_.AddEntriesFrom(ref a, _repeated_notIn_codec);
            break;
          }
          case 64: {
            // Reads the bool for field 8 and sets presence bit 32 through the setter.
            IgnoreEmpty = a.ReadBool();
            break;
          }
        }
      }
    }

    #region Static

    static ComparisonFilter() {
      ProtoRuntime.InitializationHelper.trA6B5kNSuB();
      // The parser's factory gives each parse an empty instance to merge into.
      ComparisonFilter._parser = new MessageParser<ComparisonFilter>(() => new ComparisonFilter());
      ComparisonFilter.ConstDefaultValue = 0L;
      ComparisonFilter.LtDefaultValue = 0L;
      ComparisonFilter.LteDefaultValue = 0L;
      ComparisonFilter.GtDefaultValue = 0L;
      ComparisonFilter.GteDefaultValue = 0L;
      // The codec tags 48 and 56 carry the varint wire type and match the case labels that read
      // single entries.
      ComparisonFilter._repeated_in_codec = FieldCodec.ForSInt64(48u);
      ComparisonFilter._repeated_notIn_codec = FieldCodec.ForSInt64(56u);
      ComparisonFilter.IgnoreEmptyDefaultValue = false;
    }
    #endregion

  }
}
