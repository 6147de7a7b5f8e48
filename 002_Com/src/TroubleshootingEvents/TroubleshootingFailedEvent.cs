/*
 * Defines a protobuf message with two optional sub-messages: agent-common attributes in field 1
 * and an error in field 2. It also keeps any unrecognised fields read from the wire. Writing goes
 * from WriteTo into the buffer-based InternalWriteTo, and reading goes from
 * MergeFrom(CodedInputStream) into InternalMergeFrom; both use the same tag numbers, and
 * CalculateSize must count exactly what InternalWriteTo emits. Equality, hashing, cloning, writing
 * and merging all treat a null sub-message as absent.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Com.EVBEZO.Yarkon.Agent.Events;

#region Messages
/// <summary>
/// Instances are mutable, and the setters store the caller's object without copying it, so later
/// changes to an assigned sub-message show through this message.
/// </summary>
public sealed class SupportSupportRunTroubleshootingFailed
    : pb::IMessage<SupportSupportRunTroubleshootingFailed>
    , pb::IBufferMessage

{
    /// <summary>
    /// The factory yields an empty instance for each parse, which InternalMergeFrom then fills.
    /// </summary>
    private static readonly pb::MessageParser<SupportSupportRunTroubleshootingFailed> _parser = new pb::MessageParser<SupportSupportRunTroubleshootingFailed>(() => new SupportSupportRunTroubleshootingFailed());
    /// <summary>
    /// Holds fields whose tags this type does not recognise, so they survive a read-then-write
    /// round trip.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SupportSupportRunTroubleshootingFailed> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor MessageDescriptor {
        // Index 0 relies on this message being the first type registered in the reflection
        // holder's static constructor.
        get { return global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailedReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
        get { return MessageDescriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SupportSupportRunTroubleshootingFailed() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SupportSupportRunTroubleshootingFailed(SupportSupportRunTroubleshootingFailed other) : this() {
      // Sub-messages are deep-copied via Clone so the copy and the original can change
      // independently; a null stays null.
      agentCommon_ = other.agentCommon_ != null ? other.agentCommon_.Clone() : null;
      error_ = other.error_ != null ? other.error_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SupportSupportRunTroubleshootingFailed Clone() {
      return new SupportSupportRunTroubleshootingFailed(this);
    }

    /// <summary>
    /// Null means field 1 is absent, and the field is then skipped when writing and sizing.
    /// </summary>
    private global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonAttributes agentCommon_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonAttributes AgentCommon {
      get { return agentCommon_; }
      set {
        agentCommon_ = value;
      }
    }

    private global::Com.EVBEZO.Yarkon.Agent.Common.Error error_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Com.EVBEZO.Yarkon.Agent.Common.Error Error {
      get { return error_; }
      set {
        error_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as SupportSupportRunTroubleshootingFailed);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SupportSupportRunTroubleshootingFailed other) {
      if (other == null) {
        return false;
      }
      if (object.ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals treats two nulls as equal and otherwise defers to the sub-message's own
      // Equals, so a field that is absent on both sides counts as a match.
      if (!object.Equals(AgentCommon, other.AgentCommon)) return false;
      if (!object.Equals(Error, other.Error)) return false;
      return object.Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // XORs the hashes of present fields onto a seed of 1; absent fields contribute nothing, so
      // equal messages hash alike.
      int hash = 1;
      if (agentCommon_ != null) hash ^= AgentCommon.GetHashCode();
      if (error_ != null) hash ^= Error.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (agentCommon_ != null) {
        // Tag 10 is field 1 with wire type 2 (length-delimited): (1 << 3) | 2 = 10. WriteMessage
        // then writes the sub-message's length followed by its bytes.
        output.WriteRawTag(10);
        output.WriteMessage(AgentCommon);
      }
      if (error_ != null) {
        // Tag 18 is field 2, also length-delimited: (2 << 3) | 2 = 18.
        output.WriteRawTag(18);
        output.WriteMessage(Error);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (agentCommon_ != null) {
        // The 1 is the single varint byte that tag 10 needs; ComputeMessageSize adds the length
        // prefix and the body.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AgentCommon);
      }
      if (error_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Error);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SupportSupportRunTroubleshootingFailed other) {
      if (other == null) {
        return;
      }
      // A present sub-message is merged into the existing one field by field rather than replacing
      // it. If it is absent in other, this field is left untouched.
      if (other.agentCommon_ != null) {
        if (agentCommon_ == null) {
          AgentCommon = new global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonAttributes();
        }
        AgentCommon.MergeFrom(other.AgentCommon);
      }
      if (other.error_ != null) {
        if (error_ == null) {
          Error = new global::Com.EVBEZO.Yarkon.Agent.Common.Error();
        }
        Error.MergeFrom(other.Error);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Unrecognised tags are kept rather than dropped, and MergeFieldFrom consumes the
            // field's value so reading stays aligned on the next tag.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If field 1 appears more than once, each occurrence is merged into the same object,
            // which matches MergeFrom(other).
            if (agentCommon_ == null) {
              AgentCommon = new global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonAttributes();
            }
            input.ReadMessage(AgentCommon);
            break;
          }
          case 18: {
            if (error_ == null) {
              Error = new global::Com.EVBEZO.Yarkon.Agent.Common.Error();
            }
            input.ReadMessage(Error);
            break;
          }
        }
      }
    }

}

#endregion
