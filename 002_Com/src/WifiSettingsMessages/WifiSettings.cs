/*
 * Defines a protobuf message with an optional agent-info sub-message in field 1 and a Wi-Fi SSID
 * string in field 2, plus unrecognised fields kept for round trips. It follows the same write,
 * size and read paths as the troubleshooting event message. The difference is that the string
 * field uses proto3 defaults. An empty SSID counts as absent: it is never written or hashed, and
 * it never overwrites a value when merging from another instance. The descriptor is the first
 * message type returned by WifiReflectionHolder.WifiDescriptorHolder.GetDescriptor().
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace WifiSettingsMessages;

#region Messages
public sealed class WifiSettings : pb::IMessage<WifiSettings>
    , pb::IBufferMessage

{
    private static readonly pb::MessageParser<WifiSettings> _parser = new pb::MessageParser<WifiSettings>(() => new WifiSettings());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<WifiSettings> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor MessageDescriptor {
        get { return global::WifiReflectionHolder.WifiDescriptorHolder.GetDescriptor().MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
        get { return MessageDescriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WifiSettings() {
      // The SSID starts as an empty string rather than null, so the Length checks below need no
      // null test.
      wifiSsid_ = "";
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WifiSettings(WifiSettings other) : this() {
      agentCommon_ = other.agentCommon_ != null ? other.agentCommon_.Clone() : null;
      // Strings are immutable, so sharing the reference is enough; only the sub-message needs
      // Clone.
      wifiSsid_ = other.wifiSsid_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WifiSettings Clone() {
      return new WifiSettings(this);
    }

    private global::AgentCommonTypes.AgentInfo agentCommon_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::AgentCommonTypes.AgentInfo AgentCommon {
      get { return agentCommon_; }
      set {
        agentCommon_ = value;
      }
    }

    /// <summary>
    /// Kept non-null by the constructor and by the setter's CheckNotNull.
    /// </summary>
    private string wifiSsid_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string WifiSsid {
      get { return wifiSsid_; }
      set {
        // CheckNotNull throws ArgumentNullException for null; to clear the field, assign an empty
        // string instead.
        wifiSsid_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as WifiSettings);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(WifiSettings other) {
      if (other == null) {
        return false;
      }
      if (object.ReferenceEquals(other, this)) {
        return true;
      }
      if (!object.Equals(AgentCommon, other.AgentCommon)) return false;
      // Uses ordinal string comparison, so an empty SSID on both sides compares equal.
      if (WifiSsid != other.WifiSsid) return false;
      return object.Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (agentCommon_ != null) hash ^= AgentCommon.GetHashCode();
      // An empty SSID is skipped, mirroring how it is left off the wire.
      if (WifiSsid.Length != 0) hash ^= WifiSsid.GetHashCode();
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
        output.WriteRawTag(10);
        output.WriteMessage(AgentCommon);
      }
      // Tag 18 is field 2, length-delimited; WriteString writes the UTF-8 byte length and then the
      // bytes.
      if (WifiSsid.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(WifiSsid);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (agentCommon_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AgentCommon);
      }
      if (WifiSsid.Length != 0) {
        // For example, an SSID of "home" costs 1 tag byte + 1 length byte + 4 data bytes = 6,
        // which is exactly what InternalWriteTo emits.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(WifiSsid);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(WifiSettings other) {
      if (other == null) {
        return;
      }
      if (other.agentCommon_ != null) {
        if (agentCommon_ == null) {
          AgentCommon = new global::AgentCommonTypes.AgentInfo();
        }
        AgentCommon.MergeFrom(other.AgentCommon);
      }
      // Only a non-empty SSID overwrites, so merging from an instance with an empty SSID keeps the
      // current value.
      if (other.WifiSsid.Length != 0) {
        WifiSsid = other.WifiSsid;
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
      // Reading stops when ReadTag returns 0 at the end of the input or the current limit.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            if (agentCommon_ == null) {
              AgentCommon = new global::AgentCommonTypes.AgentInfo();
            }
            input.ReadMessage(AgentCommon);
            break;
          }
          case 18: {
            // A later occurrence of field 2 replaces an earlier one, unlike field 1, which is
            // merged.
            WifiSsid = input.ReadString();
            break;
          }
        }
      }
    }

}

#endregion
