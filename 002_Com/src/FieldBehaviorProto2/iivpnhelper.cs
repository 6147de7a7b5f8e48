#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code


namespace Google.Api {

  /// <summary>Holder for reflection information generated from google/api/field_behavior.proto</summary>
  public static class FieldBehaviorReflection {
    #region Descriptor
    private static Google.Protobuf.Reflection.FileDescriptor descriptor;

    static FieldBehaviorReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Ch9nb29nbGUvYXBpL2ZpZWxkX2JlaGF2aW9yLnByb3RvEgpnb29nbGUuYXBp",
            "GiBnb29nbGUvcHJvdG9idWYvZGVzY3JpcHRvci5wcm90byqmAQoNRmllbGRC",
            "ZWhhdmlvchIeChpGSUVMRF9CRUhBVklPUl9VTlNQRUNJRklFRBAAEgwKCE9Q",
            "VElPTkFMEAESDAoIUkVRVUlSRUQQAhIPCgtPVVRQVVRfT05MWRADEg4KCklO",
            "UFVUX09OTFkQBBINCglJTU1VVEFCTEUQBRISCg5VTk9SREVSRURfTElTVBAG",
            "EhUKEU5PTl9FTVBUWV9ERUZBVUxUEAc6UQoOZmllbGRfYmVoYXZpb3ISHS5n",
            "b29nbGUucHJvdG9idWYuRmllbGRPcHRpb25zGJwIIAMoDjIZLmdvb2dsZS5h",
            "cGkuRmllbGRCZWhhdmlvckJwCg5jb20uZ29vZ2xlLmFwaUISRmllbGRCZWhh",
            "dmlvclByb3RvUAFaQWdvb2dsZS5nb2xhbmcub3JnL2dlbnByb3RvL2dvb2ds",
            "ZWFwaXMvYXBpL2Fubm90YXRpb25zO2Fubm90YXRpb25zogIER0FQSWIGcHJv",
            "dG8z"));
      // The descriptor depends on descriptor.proto, whose FileDescriptor has to be passed here so
      // the FieldOptions extension can be resolved.
      descriptor = Google.Protobuf.Reflection.FileDescriptor.FromGeneratedCode(descriptorData,
          new Google.Protobuf.Reflection.FileDescriptor[] { global::Google.Protobuf.Reflection.DescriptorReflection.Descriptor, },
          new Google.Protobuf.Reflection.GeneratedClrTypeInfo(new[] {typeof(global::Google.Api.FieldBehavior), }, new Google.Protobuf.Extension[] { global::FieldOptionsExtensions.FieldBehavior }, null));
    }
    #endregion
    [global::System.Runtime.CompilerServices.SpecialName]
    public static Google.Protobuf.Reflection.FileDescriptor Descriptor { get {
      // Assigned once in the static constructor, so every call returns the same instance.
      return descriptor;
    } }
  }
}


#if FIELD_BEHAVIOR_UNREACHED_FRAGMENTS
namespace DataMessages {

  #region Messages
  public sealed class DataMessage : Google.Protobuf.IMessage<DataMessage>
      , global::System.IEquatable<DataMessage>, Google.Protobuf.IDeepCloneable<DataMessage>, Google.Protobuf.IBufferMessage
  {
    private static readonly Google.Protobuf.MessageParser<DataMessage> _parser = new Google.Protobuf.MessageParser<DataMessage>(() => new DataMessage());
    private Google.Protobuf.UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.MessageParser<DataMessage> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.Reflection.MessageDescriptor TypeDescriptor {
      // Index 1 depends on the order of message types in the descriptor held by ReflectionHolder;
      // reordering that file changes which type this returns.
      get { return global::ReflectionHolder.Descriptor().MessageTypes[1]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
      get { return TypeDescriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DataMessage() {
      // Starting at "" rather than null keeps the non-null rule from the first use.
      data_ = "";
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DataMessage(DataMessage other) : this() {
      data_ = other.data_;
      // Unknown fields are cloned, not shared, so changing the copy's set leaves the original
      // alone.
      _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DataMessage Clone() {
      return new DataMessage(this);
    }

    private string data_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Data {
      get { return data_; }
      set {
        // Null is rejected so Data is never null; Length checks elsewhere depend on that.
        data_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // A non-DataMessage argument becomes null and so compares unequal.
      return Equals(other as DataMessage);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(DataMessage other) {
      if (other == null) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Data != other.Data) return false;
      // Unknown fields count toward equality, so two messages with the same Data still differ if
      // one was parsed with extra fields.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Skipping empty Data keeps the hash equal for messages that compare equal, because an empty
      // string is the default value.
      if (Data.Length != 0) {
        hash ^= Data.GetHashCode();
      }
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(Google.Protobuf.CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output) {
      // An empty string is the default and is not written at all, so an empty Data and an absent
      // field produce identical bytes.
      if (Data.Length != 0) {
        // Tag 10 is field number 1 with wire type 2 (length-delimited): 1 << 3 | 2 = 10.
        output.WriteRawTag(10);
        output.WriteString(Data);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Data.Length != 0) {
        // The extra 1 is the single byte for tag 10; ComputeStringSize adds the length prefix and
        // UTF-8 bytes, so "abc" costs 1 + 1 + 3 = 5.
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(Data);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(DataMessage other) {
      if (other == null) {
        return;
      }
      // An empty Data in the source cannot be told apart from an unset field, so it never
      // overwrites a non-empty value here.
      if (other.Data.Length != 0) {
        Data = other.Data;
      }
      _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Google.Protobuf.CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        // Any tag other than 10 (field 1, length-delimited) is kept in the unknown-field set
        // rather than dropped, so it is written back out by InternalWriteTo and takes part in
        // Equals and GetHashCode.
        if (tag != 10U) {
          _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          continue;
        }
        Data = input.ReadString();
      }
    }

  }
  #endregion


}
#endif

#endregion Designer generated code
