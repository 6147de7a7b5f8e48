/*
 * Stores an optional exact value, four optional bounds, lists of allowed and excluded values and a
 * boolean flag, all 32-bit integers apart from the flag, as a protobuf message. Presence of each
 * scalar is tracked by one bit of _hasBits0, so getters fall back to 0 or false when unset, and
 * hashing, serialization and merging skip unset scalars. InternalWriteTo emits fields in
 * field-number order 1 to 8 and CalculateSize must count exactly the same bytes. InternalMergeFrom
 * reads the same tags back and keeps unrecognised tags in _unknownFields so they are written out
 * again unchanged.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Filtering;

public sealed class Int32Filter : global::Google.Protobuf.IMessage<Int32Filter>, global::Google.Protobuf.IMessage, global::System.IEquatable<Int32Filter>, global::Google.Protobuf.IDeepCloneable<Int32Filter>, global::Google.Protobuf.IBufferMessage
{
  /// <summary>
  /// Each parse through this parser starts from a fresh empty instance built by the default
  /// constructor.
  /// </summary>
  private static readonly global::Google.Protobuf.MessageParser<Int32Filter> _parser = new global::Google.Protobuf.MessageParser<Int32Filter>(() => new Int32Filter());
  /// <summary>
  /// Stays null until an unrecognised tag is read or merged; every use below checks for null or
  /// goes through UnknownFieldSet helpers.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;
  /// <summary>
  /// Bit 1 = Const, 2 = Lt, 4 = Lte, 8 = Gt, 16 = Gte, 32 = IgnoreEmpty; the lists have no bit
  /// because emptiness already marks them absent.
  /// </summary>
  private int _hasBits0;
  private int const_;
  private int lt_;
  private int lte_;
  private int gt_;
  private int gte_;
  /// <summary>
  /// Both codecs are assigned in the static constructor and shared by every instance for writing,
  /// sizing and reading the lists.
  /// </summary>
  private static readonly pb::FieldCodec<int> _repeated_in_codec;
  private readonly pbc::RepeatedField<int> in_;
  private static readonly pb::FieldCodec<int> _repeated_notIn_codec;
  private readonly pbc::RepeatedField<int> notIn_;
  private bool ignoreEmpty_;

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public static global::Google.Protobuf.MessageParser<Int32Filter> Parser
  {
    get => _parser;
  }

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public static pbr::MessageDescriptor Descriptor => ProtoReflection.Descriptors.c2sFGi4Jo().MessageTypes[3];

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  pbr::MessageDescriptor pb::IMessage.Descriptor => Int32Filter.Descriptor;

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public Int32Filter()
  {
    this.in_ = new pbc::RepeatedField<int>();
    this.notIn_ = new pbc::RepeatedField<int>();
  }

  /// <summary>
  /// Copies the presence bits together with the backing values, so a copy reports the same HasX
  /// results as the source.
  /// </summary>
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public Int32Filter(Int32Filter other)
    : this()
  {
    this._hasBits0 = other._hasBits0;
    this.const_ = other.const_;
    this.lt_ = other.lt_;
    this.lte_ = other.lte_;
    this.gt_ = other.gt_;
    this.gte_ = other.gte_;
    // The lists are cloned rather than shared, so later edits to the copy's In or NotIn leave the
    // source untouched.
    this.in_ = other.in_.Clone();
    this.notIn_ = other.notIn_.Clone();
    this.ignoreEmpty_ = other.ignoreEmpty_;
    this._unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public Int32Filter Clone() => new Int32Filter(this);

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public int Const
  {
    get
    {
      // An unset field reads as ConstDefaultValue (0), so callers must use HasConst to tell
      // "unset" from "set to 0".
      return (this._hasBits0 & 1) != 0 ? this.const_ : Int32Filter.ConstDefaultValue;
    }
    set
    {
      this._hasBits0 |= 1;
      this.const_ = value;
    }
  }

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public bool HasConst => (this._hasBits0 & 1) != 0;

  /// <summary>
  /// -2 is every bit except bit 1, so only Const's presence bit is cleared; the stale const_ value
  /// stays but is no longer read. The other Clear methods use -3, -5, -9, -17 and -33 the same way.
  /// </summary>
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public void ClearConst() => this._hasBits0 &= -2;

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public int Lt
  {
    get
    {
      return (this._hasBits0 & 2) != 0 ? this.lt_ : Int32Filter.LtDefaultValue;
    }
    set
    {
      this._hasBits0 |= 2;
      this.lt_ = value;
    }
  }

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public bool HasLt => (this._hasBits0 & 2) != 0;

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public void ClearLt() => this._hasBits0 &= -3;

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public int Lte
  {
    get
    {
      return (this._hasBits0 & 4) != 0 ? this.lte_ : Int32Filter.LteDefaultValue;
    }
    set
    {
      this._hasBits0 |= 4;
      this.lte_ = value;
    }
  }

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public bool HasLte => (this._hasBits0 & 4) != 0;

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public void ClearLte() => this._hasBits0 &= -5;

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public int Gt
  {
    get
    {
      return (this._hasBits0 & 8) != 0 ? this.gt_ : Int32Filter.GtDefaultValue;
    }
    set
    {
      this._hasBits0 |= 8;
      this.gt_ = value;
    }
  }

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public bool HasGt => (this._hasBits0 & 8) != 0;

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public void ClearGt() => this._hasBits0 &= -9;

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public int Gte
  {
    get
    {
      return (this._hasBits0 & 16) != 0 ? this.gte_ : Int32Filter.GteDefaultValue;
    }
    set
    {
      this._hasBits0 |= 16;
      this.gte_ = value;
    }
  }

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public bool HasGte => (this._hasBits0 & 16) != 0;

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public void ClearGte() => this._hasBits0 &= -17;

  /// <summary>
  /// No setter: callers change the list in place, and MergeFrom and parsing append to it.
  /// </summary>
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public pbc::RepeatedField<int> In
  {
    get => this.in_;
  }

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public pbc::RepeatedField<int> NotIn
  {
    get => this.notIn_;
  }

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public bool IgnoreEmpty
  {
    get
    {
      return (this._hasBits0 & 32) != 0 ? this.ignoreEmpty_ : Int32Filter.IgnoreEmptyDefaultValue;
    }
    set
    {
      this._hasBits0 |= 32;
      this.ignoreEmpty_ = value;
    }
  }

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public bool HasIgnoreEmpty => (this._hasBits0 & 32) != 0;

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public void ClearIgnoreEmpty() => this._hasBits0 &= -33;

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public override bool Equals(object other) => this.Equals(other as Int32Filter);

  /// <summary>
  /// Compares through the getters, not _hasBits0, so an unset Const and a Const explicitly set to 0
  /// count as equal.
  /// </summary>
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public bool Equals(Int32Filter other)
  {
    if (other == null)
      return false;
    if (object.ReferenceEquals((object) other, (object) this))
      return true;
    // Lists are compared element by element in order, so [1, 2] and [2, 1] differ.
    if (this.Const != other.Const || this.Lt != other.Lt || this.Lte != other.Lte || this.Gt != other.Gt || this.Gte != other.Gte || !this.In.Equals(other.In) || !this.NotIn.Equals(other.NotIn) || this.IgnoreEmpty != other.IgnoreEmpty)
      return false;
    return object.Equals((object) this._unknownFields, (object) other._unknownFields);
  }

  /// <summary>
  /// Only set scalars are XORed in, yet this stays consistent with Equals because 0 and false both
  /// hash to 0: an unset Lt and Lt = 0 give the same hash.
  /// </summary>
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public override int GetHashCode()
  {
    int num = 1;
    if (this.HasConst)
      num ^= this.Const.GetHashCode();
    if (this.HasLt)
      num ^= this.Lt.GetHashCode();
    if (this.HasLte)
      num ^= this.Lte.GetHashCode();
    if (this.HasGt)
      num ^= this.Gt.GetHashCode();
    if (this.HasGte)
      num ^= this.Gte.GetHashCode();
    int hashCode = num ^ this.In.GetHashCode() ^ this.NotIn.GetHashCode();
    if (this.HasIgnoreEmpty)
      hashCode ^= this.IgnoreEmpty.GetHashCode();
    if (this._unknownFields != null)
      hashCode ^= this._unknownFields.GetHashCode();
    return hashCode;
  }

  /// <summary>
  /// Produces the JSON diagnostic form, handy for logs but not meant for parsing back.
  /// </summary>
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public override string ToString() => global::Google.Protobuf.JsonFormatter.ToDiagnosticString((global::Google.Protobuf.IMessage) this);

  /// <summary>
  /// Hands off to the stream, which calls InternalWriteTo below.
  /// </summary>
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public void WriteTo(pb::CodedOutputStream output) => output.WriteRawMessage((pb::IMessage) this);

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
  {
    // Each tag is the field number shifted left by 3 with wire type 0 (varint): 8 is field 1, 16
    // field 2, up to 64 for field 8.
    if (this.HasConst)
    {
      output.WriteRawTag((byte) 8);
      output.WriteInt32(this.Const);
    }
    if (this.HasLt)
    {
      output.WriteRawTag((byte) 16);
      output.WriteInt32(this.Lt);
    }
    if (this.HasLte)
    {
      output.WriteRawTag((byte) 24);
      output.WriteInt32(this.Lte);
    }
    if (this.HasGt)
    {
      output.WriteRawTag((byte) 32);
      output.WriteInt32(this.Gt);
    }
    if (this.HasGte)
    {
      output.WriteRawTag((byte) 40);
      output.WriteInt32(this.Gte);
    }
    // With codec tags 48 and 56 (varint wire type) each element is written with its own tag; an
    // empty list writes nothing.
    this.in_.WriteTo(ref output, Int32Filter._repeated_in_codec);
    this.notIn_.WriteTo(ref output, Int32Filter._repeated_notIn_codec);
    if (this.HasIgnoreEmpty)
    {
      output.WriteRawTag((byte) 64);
      output.WriteBool(this.IgnoreEmpty);
    }
    // Unknown fields are written last, after all known fields.
    if (this._unknownFields == null)
      return;
    this._unknownFields.WriteTo(ref output);
  }

  /// <summary>
  /// Must match InternalWriteTo byte for byte, since the result is used to size the output.
  /// </summary>
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public int CalculateSize()
  {
    int num = 0;
    // One tag byte plus the varint length: Const = 300 takes 1 + 2 = 3 bytes, and a negative value
    // takes 1 + 10 = 11 because int32 negatives are sign-extended to 64 bits.
    if (this.HasConst)
      num += 1 + pb::CodedOutputStream.ComputeInt32Size(this.Const);
    if (this.HasLt)
      num += 1 + pb::CodedOutputStream.ComputeInt32Size(this.Lt);
    if (this.HasLte)
      num += 1 + pb::CodedOutputStream.ComputeInt32Size(this.Lte);
    if (this.HasGt)
      num += 1 + pb::CodedOutputStream.ComputeInt32Size(this.Gt);
    if (this.HasGte)
      num += 1 + pb::CodedOutputStream.ComputeInt32Size(this.Gte);
    int val1 = num + this.in_.CalculateSize(Int32Filter._repeated_in_codec) + this.notIn_.CalculateSize(Int32Filter._repeated_notIn_codec);
    // Tag 64 is one byte and a bool is always one varint byte, hence the fixed 2.
    if (this.HasIgnoreEmpty)
      val1 += 2;
    if (this._unknownFields != null)
      val1 += this._unknownFields.CalculateSize();
    return val1;
  }

  /// <summary>
  /// A null argument is ignored. Scalars set on other overwrite this one's, unset ones leave it
  /// alone.
  /// </summary>
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public void MergeFrom(Int32Filter other)
  {
    if (other == null)
      return;
    if (other.HasConst)
      this.Const = other.Const;
    if (other.HasLt)
      this.Lt = other.Lt;
    if (other.HasLte)
      this.Lte = other.Lte;
    if (other.HasGt)
      this.Gt = other.Gt;
    if (other.HasGte)
      this.Gte = other.Gte;
    // Lists are appended, not replaced, and duplicates are kept: In = [1, 2] merged with In = [2]
    // gives [1, 2, 2].
    this.in_.Add((global::System.Collections.Generic.IEnumerable<int>) other.in_);
    this.notIn_.Add((global::System.Collections.Generic.IEnumerable<int>) other.notIn_);
    if (other.HasIgnoreEmpty)
      this.IgnoreEmpty = other.IgnoreEmpty;
    // Combines both unknown sets; stays null only if both are null.
    this._unknownFields = pb::UnknownFieldSet.MergeFrom(this._unknownFields, other._unknownFields);
  }

  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  public void MergeFrom(pb::CodedInputStream input) => input.ReadRawMessage((pb::IMessage) this);

  /// <summary>
  /// Reads tags until ReadTag returns 0 at the end of input; a scalar tag seen twice keeps the last
  /// value, like MergeFrom.
  /// </summary>
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null), global::System.Diagnostics.DebuggerNonUserCode]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
  {
    uint num;
    while ((num = input.ReadTag()) > 0U)
    {
      switch (num)
      {
        case 8:
          this.Const = input.ReadInt32();
          continue;
        case 16:
          this.Lt = input.ReadInt32();
          continue;
        case 24:
          this.Lte = input.ReadInt32();
          continue;
        case 32:
          this.Gt = input.ReadInt32();
          continue;
        case 40:
          this.Gte = input.ReadInt32();
          continue;
        // 48 is field 6 as single varints and 50 is field 6 as a length-delimited packed block;
        // both forms are accepted and appended to the same list.
        case 48:
        case 50:
          this.in_.AddEntriesFrom(ref input, Int32Filter._repeated_in_codec);
          continue;
        // Same two forms for field 7: 56 single varint, 58 packed block.
        case 56:
        case 58:
          this.notIn_.AddEntriesFrom(ref input, Int32Filter._repeated_notIn_codec);
          continue;
        case 64:
          this.IgnoreEmpty = input.ReadBool();
          continue;
        // Any other tag, including a known field sent with an unexpected wire type, is stored so
        // it survives a round trip.
        default:
          this._unknownFields = pb::UnknownFieldSet.MergeFieldFrom(this._unknownFields, ref input);
          continue;
      }
    }
  }

  /// <summary>
  /// Builds the list codecs once per type before any instance reads or writes a list.
  /// </summary>
  static Int32Filter()
  {
    Int32Filter._repeated_in_codec = pb::FieldCodec.ForInt32(48U);
    Int32Filter._repeated_notIn_codec = pb::FieldCodec.ForInt32(56U);
  }

  /// <summary>
  /// Values the getters return when a presence bit is unset; Equals and GetHashCode rely on these
  /// being 0 and false.
  /// </summary>
  private static readonly int ConstDefaultValue = 0;

  private static readonly int LtDefaultValue = 0;

  private static readonly int LteDefaultValue = 0;

  private static readonly int GtDefaultValue = 0;

  private static readonly int GteDefaultValue = 0;

  private static readonly bool IgnoreEmptyDefaultValue = false;
}
