/*
 * Builds the protobuf file descriptor for the SwgStartFailed message once per process, by decoding
 * embedded descriptor bytes and linking them to the descriptors they depend on. The static
 * constructor runs before the first read of Descriptor, so readers get the built value.
 */
using pbr = global::Google.Protobuf.Reflection;

namespace Com.EVBEZO.Yarkon.Agent.Events {

  public static class SwgStartFailedReflection {

    #region Descriptor
    /// <summary>
    /// Assigned only in the static constructor below and never changed afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    static SwgStartFailedReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChZzd2dfc3RhcnRfZmFpbGVkLnByb3RvEhtjb20ucDgxLnlhcmtvbi5hZ2Vu",
            "dC5ldmVudHMaEmFnZW50X2NvbW1vbi5wcm90bxoLZXJyb3IucHJvdG8aF3Zh",
            "bGlkYXRlL3ZhbGlkYXRlLnByb3RvIpcBCg5Td2dTdGFydEZhaWxlZBJSCgxh",
            "Z2VudF9jb21tb24YASABKAsyMi5jb20ucDgxLnlhcmtvbi5hZ2VudC5jb21t",
            "b24uQWdlbnRDb21tb25BdHRyaWJ1dGVzQgj6QgWKAQIQARIxCgVlcnJvchgC",
            "IAEoCzIiLmNvbS5wODEueWFya29uLmFnZW50LmNvbW1vbi5FcnJvckIfChtj",
            "b20ucDgxLnlhcmtvbi5hZ2VudC5ldmVudHNQAWIGcHJvdG8z"));
      // Reading each dependency's Descriptor runs that class's static constructor first.
      // AgentCommon and Error are the property names for SwgStartFailed's fields, listed in field
      // order.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonReflection.Descriptor, global::Com.EVBEZO.Yarkon.Agent.Common.ErrorReflection.Descriptor, global::Validate.ValidateReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SwgStartFailed), global::Com.EVBEZO.Yarkon.Agent.Events.SwgStartFailed.Parser, new[]{ "AgentCommon", "Error" }, null, null, null, null)
          }));
    }
    #endregion

  }
}
