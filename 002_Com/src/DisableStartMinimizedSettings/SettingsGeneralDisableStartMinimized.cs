/*
 * Holds one optional AgentCommonAttributes sub-message and gives it protobuf copying, equality,
 * hashing, sizing, writing and parsing. Writing runs from WriteTo through the output stream into
 * InternalWriteTo. Parsing runs from Parser or MergeFrom(CodedInputStream) into InternalMergeFrom,
 * and both paths use wire tag 10 for the sub-message. Fields the parser does not recognize are
 * kept in _unknownFields and written back out, so reading and then writing a message keeps them. A
 * null AgentCommon means the field is absent, and it is skipped when writing, sizing and hashing.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Com.EVBEZO.Yarkon.Agent.Events {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public sealed class SettingsGeneralDisableStartMinimized : pb::IMessage<SettingsGeneralDisableStartMinimized>
        , pb::IBufferMessage
    {
        /// <summary>
        /// The factory gives each parse a fresh empty instance, which InternalMergeFrom then fills.
        /// </summary>
        static readonly pb::MessageParser<SettingsGeneralDisableStartMinimized> _parser = new pb::MessageParser<SettingsGeneralDisableStartMinimized>(() => new SettingsGeneralDisableStartMinimized());
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<SettingsGeneralDisableStartMinimized> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
            // Index 0 is the first type registered in the reflection class's type list.
            get { return global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableStartMinimizedReflection.Descriptor.MessageTypes[0]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public SettingsGeneralDisableStartMinimized() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public SettingsGeneralDisableStartMinimized(SettingsGeneralDisableStartMinimized other) : this() {
            // Deep copy: the sub-message is cloned rather than shared, so later edits to the
            // copy's AgentCommon leave the source unchanged.
            agentCommon_ = other.agentCommon_ != null ? other.agentCommon_.Clone() : null;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public SettingsGeneralDisableStartMinimized Clone() {
            return new SettingsGeneralDisableStartMinimized(this);
        }

        private global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonAttributes agentCommon_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonAttributes AgentCommon {
            get { return agentCommon_; }
            // There is no null check, so assigning null clears the field and the message then
            // writes no bytes for it.
            set {
                agentCommon_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as SettingsGeneralDisableStartMinimized);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(SettingsGeneralDisableStartMinimized other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // object.Equals treats two null AgentCommon values as equal and a single null as
            // unequal before it compares contents.
            if (!object.Equals(AgentCommon, other.AgentCommon)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            // Starts at 1 and XORs in each part that is present, so a message with no AgentCommon
            // and no unknown fields hashes to 1.
            int hash = 1;
            if (agentCommon_ != null) hash ^= AgentCommon.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
        output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
        if (agentCommon_ != null) {
            // Tag 10 is field number 1 shifted left three bits (8) plus wire type 2 for a
            // length-delimited value. WriteMessage then writes the length prefix and the
            // sub-message bytes.
            output.WriteRawTag(10);
            output.WriteMessage(AgentCommon);
        }
        if (_unknownFields != null) {
          _unknownFields.WriteTo(ref output);
        }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            if (agentCommon_ != null) {
                // The 1 is the single byte that tag 10 takes as a varint, and ComputeMessageSize
                // already counts the length prefix. This total must match the bytes
                // InternalWriteTo writes.
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(AgentCommon);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(SettingsGeneralDisableStartMinimized other) {
            // Merging from null changes nothing.
            if (other == null) {
                return;
            }
            if (other.agentCommon_ != null) {
                // An existing sub-message is merged into field by field rather than replaced. This
                // follows protobuf merge rules for message fields.
                if (agentCommon_ == null) {
                    AgentCommon = new global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonAttributes();
                }
                AgentCommon.MergeFrom(other.AgentCommon);
            }
            // Unknown fields from both messages are combined, so neither side's unrecognized data
            // is lost.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
        input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
        uint tag;
        // ReadTag returns 0 at the end of the input or of the current length-limited message, and
        // that ends the loop.
        while ((tag = input.ReadTag()) != 0) {
          switch(tag) {
            default:
              // Any tag other than 10 goes into the unknown-field set and is not dropped. This
              // includes field 1 sent with another wire type.
              _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
              break;
            case 10: {
              // The read goes into the existing instance. If field 1 appears more than once in the
              // input, the occurrences are merged rather than the last one replacing the others.
              if (agentCommon_ == null) {
                AgentCommon = new global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonAttributes();
              }
              input.ReadMessage(AgentCommon);
              break;
            }
          }
        }
        }

    }
}
