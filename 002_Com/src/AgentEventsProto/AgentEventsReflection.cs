/*
 * Builds and exposes the protobuf file descriptor for the device-register-failed event messages.
 * The static constructor runs once, before the first read of Descriptor, and links the embedded
 * descriptor against two dependency descriptors, so those are initialized before this one.
 */
namespace Com.EVBEZO.Yarkon.Agent.Events {
  public static class DeviceRegisterFailedReflection {
    /// <summary>
    /// Assigned only by the static constructor, so every reader sees the same instance.
    /// </summary>
    private static Google.Protobuf.Reflection.FileDescriptor descriptor;

    public static Google.Protobuf.Reflection.FileDescriptor Descriptor {
      get { return descriptor; }
    }

    static DeviceRegisterFailedReflection() {
      // FromGeneratedCode takes the base64-decoded descriptor bytes, the descriptors it depends
      // on, and type info tying DeviceRegisterFailed and DeviceRegisterFailedList to their parsers
      // and property names. Each name array must list the message's properties in field order.
      descriptor = Google.Protobuf.Reflection.FileDescriptor.FromGeneratedCode(System.Convert.FromBase64String(@"ChxkZXZpY2VfcmVnaXN0ZXJfZmFpbGVkLnByb3RvEhtjb20ucDgxLnlhcmtv" +
          @"bi5hZ2VudC5ldmVudHMaEmFnZW50X2NvbW1vbi5wcm90bxoLZXJyb3IucHJv" +
          @"dG8irwEKFERldmljZVJlZ2lzdGVyRmFpbGVkEkgKDGFnZW50X2NvbW1vbhgB" +
          @"IAEoCzIyLmNvbS5wODEueWFya29uLmFnZW50LmNvbW1vbi5BZ2VudENvbW1v" +
          @"bkF0dHJpYnV0ZXMSMQoFZXJyb3IYAiABKAsyIi5jb20ucDgxLnlhcmtvbi5h" +
          @"Z2VudC5jb21tb24uRXJyb3ISGgoSdGVuYW50X3Rva2VuX2Jhc2VkGAMgASgI" +
          @"Il0KGERldmljZVJlZ2lzdGVyRmFpbGVkTGlzdBJBCgZldmVudHMYASADKAsy" +
          @"MS5jb20ucDgxLnlhcmtvbi5hZ2VudC5ldmVudHMuRGV2aWNlUmVnaXN0ZXJG" +
          @"YWlsZWRCHwobY29tLnA4MS55YXJrb24uYWdlbnQuZXZlbnRzUAFiBnByb3Rv" +
          @"Mw=="), new Google.Protobuf.Reflection.FileDescriptor[]{ global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonReflection.Descriptor, global::Com.EVBEZO.Yarkon.Agent.Common.ErrorReflection.Descriptor }, new Google.Protobuf.Reflection.GeneratedClrTypeInfo(null, null, new Google.Protobuf.Reflection.GeneratedClrTypeInfo[]{
          new Google.Protobuf.Reflection.GeneratedClrTypeInfo(typeof(DeviceRegisterFailed), DeviceRegisterFailed.Parser, new string[]{ "AgentCommon", "Error", "TenantTokenBased" }, null, null, null, null),
          new Google.Protobuf.Reflection.GeneratedClrTypeInfo(typeof(DeviceRegisterFailedList), DeviceRegisterFailedList.Parser, new string[]{ "Events" }, null, null, null, null)
        }));
    }
  }
}
