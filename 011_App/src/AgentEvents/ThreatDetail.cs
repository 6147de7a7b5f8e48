/*
 * Defines a protobuf message describing a detected threat, with nine fields: a nested
 * common-attributes message, an integer risk, three enums and four strings, plus any unrecognised
 * fields kept from parsing. Data enters through the shared parser or the property setters and
 * leaves through InternalWriteTo, with CalculateSize predicting the byte count beforehand.
 * MergeFrom combines two instances field by field. A field holding its default (zero, empty string
 * or null) is not written, hashed or merged, so a default value cannot be told apart from an
 * absent one.
 */
using scope = global::Google.Protobuf;
using parser = global::Google.Protobuf.Reflection;
using SeverityLevel = global::Com.EVBEZO.Yarkon.Common.CommonSeverity;
using ActionKind = global::Com.EVBEZO.Yarkon.Common.CommonAction;
namespace AgentEvents {
  public sealed class ThreatDetail : scope::IMessage<ThreatDetail>, System.IEquatable<ThreatDetail>, scope::IDeepCloneable<ThreatDetail>, scope::IBufferMessage {
    /// <summary>
    /// Shared parser, exposed through Parser, whose factory supplies a fresh empty instance for
    /// each parse.
    /// </summary>
    private static readonly scope::MessageParser<ThreatDetail> _parser = new scope::MessageParser<ThreatDetail>(() => new ThreatDetail());
    /// <summary>
    /// Stays null until parsing meets a tag not handled below. It then holds those fields so they
    /// survive writing, cloning, equality and merging.
    /// </summary>
    private scope::UnknownFieldSet _unknownFields;
    private AgentCommonAttributes securityEventsCommon_;
    private int risk_;
    private ConfidenceKind confidenceLevel_;
    /// <summary>
    /// String fields start empty rather than null, and their setters reject null, so the Length
    /// checks elsewhere never see null.
    /// </summary>
    private string protectionName_ = "";
    private string protectionType_ = "";
    private string indicatorName_ = "";
    private SeverityLevel severity_;
    private string malwareFamily_ = "";
    private ActionKind actionType_;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static scope::MessageParser<ThreatDetail> Parser {
      get { return _parser; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static parser::MessageDescriptor MessageDescriptor {
      // Takes the first message type from the descriptor returned by
      // ThreatDetailReflection.Descriptor(), which assumes ThreatDetail is the first message
      // declared there.
      get { return ThreatDetailProto.ThreatDetailReflection.Descriptor().MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    parser::MessageDescriptor scope::IMessage.Descriptor {
      get { return MessageDescriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ThreatDetail() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ThreatDetail(ThreatDetail other) : this() {
      // Clones the nested message so later edits to either instance stay separate. Strings and
      // enums are immutable values and can be shared directly.
      securityEventsCommon_ = other.securityEventsCommon_ != null ? other.securityEventsCommon_.Clone() : null;
      risk_ = other.risk_;
      confidenceLevel_ = other.confidenceLevel_;
      protectionName_ = other.protectionName_;
      protectionType_ = other.protectionType_;
      indicatorName_ = other.indicatorName_;
      severity_ = other.severity_;
      malwareFamily_ = other.malwareFamily_;
      actionType_ = other.actionType_;
      _unknownFields = scope::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ThreatDetail Clone() {
      // Delegates to the copy constructor, so the result shares no mutable nested message with
      // this instance.
      return new ThreatDetail(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AgentCommonAttributes SecurityEventsCommon {
      get { return securityEventsCommon_; }
      set { securityEventsCommon_ = value; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int Risk {
      get { return risk_; }
      set { risk_ = value; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ConfidenceKind ConfidenceLevel {
      get { return confidenceLevel_; }
      set { confidenceLevel_ = value; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ProtectionName {
      get { return protectionName_; }
      // CheckNotNull throws ArgumentNullException for null, so clear a string field by assigning
      // an empty string.
      set { protectionName_ = scope::ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ProtectionType {
      get { return protectionType_; }
      set { protectionType_ = scope::ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string IndicatorName {
      get { return indicatorName_; }
      set { indicatorName_ = scope::ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SeverityLevel Severity {
      get { return severity_; }
      set { severity_ = value; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string MalwareFamily {
      get { return malwareFamily_; }
      set { malwareFamily_ = scope::ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ActionKind ActionType {
      get { return actionType_; }
      set { actionType_ = value; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ThreatDetail);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ThreatDetail other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals returns true when both are null, false when only one is, and otherwise calls
      // the nested message's Equals.
      if (!object.Equals(SecurityEventsCommon, other.SecurityEventsCommon)) {
        return false;
      }
      if (Risk != other.Risk) {
        return false;
      }
      if (ConfidenceLevel != other.ConfidenceLevel) {
        return false;
      }
      if (ProtectionName != other.ProtectionName) {
        return false;
      }
      if (ProtectionType != other.ProtectionType) {
        return false;
      }
      if (IndicatorName != other.IndicatorName) {
        return false;
      }
      if (Severity != other.Severity) {
        return false;
      }
      if (MalwareFamily != other.MalwareFamily) {
        return false;
      }
      if (ActionType != other.ActionType) {
        return false;
      }
      // Unknown fields count too, so two messages with identical known fields but different
      // preserved extra data are unequal.
      return object.Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // XORs per-field hashes onto a start value of 1, skipping defaults just as serialization
      // does, so equal messages produce equal hashes.
      int hash = 1;
      if (securityEventsCommon_ != null) hash ^= SecurityEventsCommon.GetHashCode();
      if (Risk != 0) hash ^= Risk.GetHashCode();
      if (ConfidenceLevel != default) hash ^= ConfidenceLevel.GetHashCode();
      if (ProtectionName.Length != 0) hash ^= ProtectionName.GetHashCode();
      if (ProtectionType.Length != 0) hash ^= ProtectionType.GetHashCode();
      if (IndicatorName.Length != 0) hash ^= IndicatorName.GetHashCode();
      if (Severity != default) hash ^= Severity.GetHashCode();
      if (MalwareFamily.Length != 0) hash ^= MalwareFamily.GetHashCode();
      if (ActionType != default) hash ^= ActionType.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces a JSON rendering meant for logs and debugging, not for wire use.
      return scope::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(scope::CodedOutputStream output) {
      // Hands off to the buffer-based writer, which calls InternalWriteTo below.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void scope::IBufferMessage.InternalWriteTo(ref scope::WriteContext output) {
      // Each raw tag is the field number shifted left three bits, OR'd with the wire type: 10 is
      // field 1 length-delimited, 16 is field 2 varint, and 34 is 4<<3|2 for a string. Fields go
      // out in ascending number order. The skip conditions must stay identical to those in
      // CalculateSize, or the precomputed size won't match the bytes written.
      if (securityEventsCommon_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(SecurityEventsCommon);
      }
      if (Risk != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(Risk);
      }
      if (ConfidenceLevel != default) {
        output.WriteRawTag(24);
        output.WriteEnum((int)ConfidenceLevel);
      }
      if (ProtectionName.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(ProtectionName);
      }
      if (ProtectionType.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(ProtectionType);
      }
      if (IndicatorName.Length != 0) {
        output.WriteRawTag(50);
        output.WriteString(IndicatorName);
      }
      if (Severity != default) {
        output.WriteRawTag(56);
        output.WriteEnum((int)Severity);
      }
      if (MalwareFamily.Length != 0) {
        output.WriteRawTag(66);
        output.WriteString(MalwareFamily);
      }
      if (ActionType != default) {
        output.WriteRawTag(72);
        output.WriteEnum((int)ActionType);
      }
      // Unknown fields are appended after the known ones, keeping data parsed from tags this class
      // does not handle.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Every tag fits in one byte because all field numbers are below 16, hence the fixed 1 added
      // per present field. For example, Risk = 5 costs 1 tag byte plus 1 varint byte, 2 in all. A
      // ProtectionName of "abc" costs 1 + (1 length byte + 3), 5 in all.
      int size = 0;
      if (securityEventsCommon_ != null) {
        size += 1 + scope::CodedOutputStream.ComputeMessageSize(SecurityEventsCommon);
      }
      if (Risk != 0) {
        size += 1 + scope::CodedOutputStream.ComputeInt32Size(Risk);
      }
      if (ConfidenceLevel != default) {
        size += 1 + scope::CodedOutputStream.ComputeEnumSize((int)ConfidenceLevel);
      }
      if (ProtectionName.Length != 0) {
        size += 1 + scope::CodedOutputStream.ComputeStringSize(ProtectionName);
      }
      if (ProtectionType.Length != 0) {
        size += 1 + scope::CodedOutputStream.ComputeStringSize(ProtectionType);
      }
      if (IndicatorName.Length != 0) {
        size += 1 + scope::CodedOutputStream.ComputeStringSize(IndicatorName);
      }
      if (Severity != default) {
        size += 1 + scope::CodedOutputStream.ComputeEnumSize((int)Severity);
      }
      if (MalwareFamily.Length != 0) {
        size += 1 + scope::CodedOutputStream.ComputeStringSize(MalwareFamily);
      }
      if (ActionType != default) {
        size += 1 + scope::CodedOutputStream.ComputeEnumSize((int)ActionType);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ThreatDetail other) {
      // A null source is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // The nested message is merged recursively, after creating an empty one if this side has
      // none, rather than being replaced.
      if (other.securityEventsCommon_ != null) {
        if (securityEventsCommon_ == null) {
          SecurityEventsCommon = new AgentCommonAttributes();
        }
        SecurityEventsCommon.MergeFrom(other.SecurityEventsCommon);
      }
      // Scalars and strings are overwritten only when the source holds a non-default value, so
      // merging can never reset a field to zero or empty. Merging a source with Risk 0 into a
      // target with Risk 7 leaves 7.
      if (other.Risk != 0) {
        Risk = other.Risk;
      }
      if (other.ConfidenceLevel != default) {
        ConfidenceLevel = other.ConfidenceLevel;
      }
      if (other.ProtectionName.Length != 0) {
        ProtectionName = other.ProtectionName;
      }
      if (other.ProtectionType.Length != 0) {
        ProtectionType = other.ProtectionType;
      }
      if (other.IndicatorName.Length != 0) {
        IndicatorName = other.IndicatorName;
      }
      if (other.Severity != default) {
        Severity = other.Severity;
      }
      if (other.MalwareFamily.Length != 0) {
        MalwareFamily = other.MalwareFamily;
      }
      if (other.ActionType != default) {
        ActionType = other.ActionType;
      }
      _unknownFields = scope::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(scope::CodedInputStream input) {
      // Hands off to the buffer-based reader, which calls InternalMergeFrom below. Values already
      // set are merged into, not cleared first.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void scope::IBufferMessage.InternalMergeFrom(ref scope::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop. When a field appears more than
      // once, the last value wins for scalars and strings, while repeated nested-message data
      // merges into the existing instance.
      while ((tag = input.ReadTag()) != 0) {
        switch (tag) {
          default:
            // Unrecognised tags are stored rather than dropped, including a known field number
            // arriving with an unexpected wire type, since the tag value then differs from every
            // case.
            _unknownFields = scope::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
              if (securityEventsCommon_ == null) {
                SecurityEventsCommon = new AgentCommonAttributes();
              }
              input.ReadMessage(SecurityEventsCommon);
              break;
            }
          case 16: {
              Risk = input.ReadInt32();
              break;
            }
          case 24: {
              // The int from ReadEnum is cast straight to the enum, so numbers the enum does not
              // name are kept as they are rather than rejected.
              ConfidenceLevel = (ConfidenceKind)input.ReadEnum();
              break;
            }
          case 34: {
              ProtectionName = input.ReadString();
              break;
            }
          case 42: {
              ProtectionType = input.ReadString();
              break;
            }
          case 50: {
              IndicatorName = input.ReadString();
              break;
            }
          case 56: {
              Severity = (SeverityLevel)input.ReadEnum();
              break;
            }
          case 66: {
              MalwareFamily = input.ReadString();
              break;
            }
          case 72: {
              ActionType = (ActionKind)input.ReadEnum();
              break;
            }
        }
      }
    }
  }
}
