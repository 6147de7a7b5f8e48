namespace AgentEventsProto {
  public static class AgentEventsReflection {
    private static Google.Protobuf.Reflection.FileDescriptor descriptor;

    /// <summary>
    /// Returns null if called during the static initialization of the descriptor files this one
    /// depends on.
    /// </summary>
    public static Google.Protobuf.Reflection.FileDescriptor Descriptor() {
      return descriptor;
    }

    /// <summary>
    /// Builds the schema once per AppDomain. The dependency array must list the imported
    /// descriptors in the same order as the embedded file declares its imports, and the
    /// property-name arrays must follow field-number order, or reflection maps fields wrongly.
    /// </summary>
    static AgentEventsReflection() {
      descriptor = Google.Protobuf.Reflection.FileDescriptor.FromGeneratedCode(System.Convert.FromBase64String(@"ChxkZXZpY2VfcmVnaXN0ZXJfZmFpbGVkLnByb3RvEhtjb20ucDgxLnlhcmtv" +
          @"bi5hZ2VudC5ldmVudHMaEmFnZW50X2NvbW1vbi5wcm90bxoLZXJyb3IucHJv" +
          @"dG8ikwEKFERldmljZVJlZ2lzdGVyRmFpbGVkEkgKDGFnZW50X2NvbW1vbhgB" +
          @"IAEoCzIyLmNvbS5wODEueWFya29uLmFnZW50LmNvbW1vbi5BZ2VudENvbW1v" +
          @"bkF0dHJpYnV0ZXMSMQoFZXJyb3IYAiABKAsyIi5jb20ucDgxLnlhcmtvbi5h" +
          @"Z2VudC5jb21tb24uRXJyb3IiXQoYRGV2aWNlUmVnaXN0ZXJGYWlsZWRMaXN0" +
          @"EkEKBmV2ZW50cxgBIAMoCzIxLmNvbS5wODEueWFya29uLmFnZW50LmV2ZW50" +
          @"cy5EZXZpY2VSZWdpc3RlckZhaWxlZEIfChtjb20ucDgxLnlhcmtvbi5hZ2Vu" +
          @"dC5ldmVudHNQAWIGcHJvdG8z"), new Google.Protobuf.Reflection.FileDescriptor[]{ CommonDescriptors.CommonProtoReflection.Descriptor(), ErrorProto.ErrorReflection.Descriptor() }, new Google.Protobuf.Reflection.GeneratedClrTypeInfo(null, null, new Google.Protobuf.Reflection.GeneratedClrTypeInfo[]{
          new Google.Protobuf.Reflection.GeneratedClrTypeInfo(typeof(DeviceRegisterFailed), DeviceRegisterFailed.Parser, new string[]{ "AgentCommon", "Error" }, null, null, null, null),
          new Google.Protobuf.Reflection.GeneratedClrTypeInfo(typeof(DeviceRegisterFailedList), DeviceRegisterFailedList.Parser, new string[]{ "Events" }, null, null, null, null)
        }));
    }
  }
}
